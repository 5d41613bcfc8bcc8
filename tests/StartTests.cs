/*
 * Checks what the plugin leaves behind once the shared Game fixture has started it: the log and
 * config files, the Harmony patches in place, the error log and the alert naming the failed
 * module, and an inactive plugin object. A second test starts another plugin after a Core assembly
 * defining ModManager exists and checks that it records no error.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MtgaMod.Patch;
using UnityEngine;
using Xunit;

namespace MtgaMod.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly Game _game;

        public StartTests(Game game)
        {
            _game = game;
        }

        [Fact]
        public void Start_ReadsTheConfig_AppliesEveryPatchButSystemLibrary_AndAlertsOnceTheGameUiIsUp()
        {
            Assert.True(File.Exists(Path.Combine(_game.Folder, "BepInEx", "log", "MtgaMod.log")));
            var config = File.ReadAllText(Path.Combine(_game.Folder, "BepInEx", "config", "MtgaMod.cfg"));
            Assert.Contains("## 新建套牌时套牌默认使用的赛制，例如：Standard、Explorer等\nDefaultFormat = Historic", config);
            Assert.Contains("PlayerNameReplacement = \n", config);
            Assert.Equal("Historic", Config.Configuration.DefaultFormat.Value);

            // Collects the declaring types of every prefix and postfix on any patched method;
            // transpilers and finalizers are not counted.
            var patchClasses = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            // Each listed class must have applied a patch; other classes may have patched too.
            Assert.Subset(patchClasses, new[]
            {
                typeof(FontReplacePatch), typeof(CardLocalizationPatch), typeof(CardLocalizationPatch.Patch_SqlCardDataProvider_GetCardIds),
                typeof(CheckDisconnectionPatch), typeof(CollectionUseFourPatch), typeof(ExportEnglishPatch), typeof(AbilityHangerPatch),
                typeof(BoOneTimerPatch), typeof(CheckModUpdatePatch), typeof(QuickActionPatch), typeof(SystemLibraryPatch.DomainNamePatch),
                typeof(LanguageSelectionPatch), typeof(DefaultFormatPatch), typeof(UiLocalizationPatch), typeof(DraftRatingPatch), typeof(MiscPatch)
            }.ToHashSet());
            // SystemLibraryPatch itself patches nothing while its nested DomainNamePatch does, and
            // its name is the only entry in the error log.
            Assert.DoesNotContain(typeof(SystemLibraryPatch), patchClasses);
            Assert.Equal("SystemLibraryPatch", Traverse.Create(_game.Plugin).Field("_errorLog").GetValue().ToString().Trim());

            Assert.True(_game.ActiveBeforeGameUi);
            // Exactly one dialog with that title exists, and it names the failed module.
            Assert.Contains("受影响的模块：\nSystemLibraryPatch", Assert.Single(_game.Messages.Dialogs, d => d.Title == "部分mod功能失效").Text);
            Assert.False(_game.PluginObject.activeSelf);
        }

        [Fact]
        public void Start_DoesNothing_WhereTheGamesCoreAssemblyHoldsAModManager()
        {
            // A dynamic assembly named Core with a public ModManager type exists in the domain
            // before the plugin starts.
            var core = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Core"), AssemblyBuilderAccess.Run);
            core.DefineDynamicModule("Core").DefineType("ModManager", TypeAttributes.Public).CreateType();
            var log = Path.Combine(_game.Folder, "BepInEx", "log", "MtgaMod.log");
            var logLength = new FileInfo(log).Length;

            var plugin = new GameObject("BepInEx_Manager").AddComponent<MtgaMod>();

            // No error is recorded, and the log file is not shortened.
            Assert.Equal(0, Traverse.Create(plugin).Field("_errorLog").GetValue().ToString().Length);
            Assert.True(new FileInfo(log).Length >= logLength);
        }
    }
}
