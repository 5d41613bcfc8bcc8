/*
 * BepInEx plugin for MTGA.exe that clears the log, loads config and applies Harmony patches,
 * unless an assembly named Core holding a type named ModManager is already loaded. A fixed list of
 * patch classes is always applied, and each conditional one only when its check passes. Each class
 * is patched on its own, so a failure is logged and its name collected, and Update later shows the
 * collected names in one game dialog before deactivating the plugin's object.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Text;
using System.Linq;
using System.Reflection;
using MtgaMod.Config;
using MtgaMod.Helper;
using MtgaMod.Manager;
using MtgaMod.Patch;
using UnityEngine;

namespace MtgaMod
{
    [BepInPlugin("MtgaMod", "MtgaMod", "2.9.4.2")]
    [BepInProcess("MTGA.exe")]
    public class MtgaMod : BaseUnityPlugin
    {
        /// <summary>
        /// Parameterless check evaluated lazily, so each condition is read only when the patch loop
        /// enumerates it, after InitConfig has run.
        /// </summary>
        private delegate bool PatchCondition();
        /// <summary>
        /// Names of patch classes that threw, one per line; any content makes Update raise the
        /// alert.
        /// </summary>
        private StringBuilder _errorLog = new StringBuilder();
        // ModManager判断
        private bool IsClassInAssembly(string assemblyName, string className)
        {
            try
            {
                // 使用 AppDomain.CurrentDomain.GetAssemblies() 遍历所有加载的程序集
                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == assemblyName);

                // Any exception, including one from listing the assembly's types, is swallowed and
                // counts as not found.
                if (assembly != null)
                {
                    // 检查程序集中的类型
                    return assembly.GetTypes().FirstOrDefault(t => t.Name == className) != null;
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        // Plugin初始化
        void Awake()
        {
            if (IsClassInAssembly("Core", "ModManager"))
            {
                // Found: the plugin stops here, so nothing is logged, configured or patched.
                return;
            }
            Log.Initialize();
            ModManager.InitConfig(base.Config);

            // 条件补丁
            var conditionalPatches = new[]
            {
                (new PatchCondition(() => ModManager.ChineseFont != null), typeof(FontReplacePatch)),
                (new PatchCondition(() => LocalizationManager.EnableFlag), typeof(CardLocalizationPatch)),
                (new PatchCondition(() => LocalizationManager.EnableFlag), typeof(CardLocalizationPatch.Patch_SqlCardDataProvider_GetCardIds)),
                (new PatchCondition(() => Configuration.CheckDisconnection.Value), typeof(CheckDisconnectionPatch)),
                (new PatchCondition(() => Configuration.CollectionUseFour.Value), typeof(CollectionUseFourPatch)),
                (new PatchCondition(() => Configuration.AlwaysExportEnglishDeck.Value), typeof(ExportEnglishPatch)),
                (new PatchCondition(() => Configuration.DisplayAbilityHangerExtraInfo.Value), typeof(AbilityHangerPatch)),
                (new PatchCondition(() => Configuration.ShowBoOneTimer.Value), typeof(BoOneTimerPatch)),
                (new PatchCondition(() => Configuration.AutoCheckModUpdate.Value), typeof(CheckModUpdatePatch)),
                (new PatchCondition(() => Configuration.QuickActionMode.Value), typeof(QuickActionPatch))
            };
            // Patch
            foreach (var type in new[]
            {
                typeof(SystemLibraryPatch),
                typeof(SystemLibraryPatch.DomainNamePatch),
                typeof(LanguageSelectionPatch),
                typeof(DefaultFormatPatch),
                typeof(UiLocalizationPatch),
                typeof(DraftRatingPatch),
                typeof(MiscPatch)
            }.Concat(conditionalPatches.Where(cp => cp.Item1()).Select(cp => cp.Item2)))
            {
                try
                {
                    // Nested patch classes appear in the lists on their own, as patching a type
                    // processes that type only.
                    Harmony.CreateAndPatchAll(type);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _errorLog.AppendLine(type.Name);
                }
            }
        }

        // 打补丁失败即刻提醒
        void Update()
        {
            // The game's UI comes up after the loader, so the alert waits for its SystemMessageManager.
            if (_errorLog.Length > 0 && SystemMessageManager.Instance == null) return;
            // With nothing collected, including after the early return in Awake, the first Update
            // skips the dialog and deactivates at once.
            if (_errorLog.Length > 0 && SystemMessageManager.Instance != null)
            {
                SystemMessageManager.Instance.ShowOk("部分mod功能失效", "velrator：部分汉化功能暂不可用，请等待适配。\n其余功能可继续使用。\n受影响的模块：\n" + _errorLog, null);
            }
            // Disabling the object stops further Update calls, so the alert is shown once.
            gameObject.SetActive(false);
        }
    }
}
