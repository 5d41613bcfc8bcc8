// Stand-in for HarmonyX, BepInEx's Harmony: its static Harmony.CreateAndPatchAll, which Lib.Harmony
// lacks, handed on to Lib.Harmony.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                // HarmonyX patches every target of a method that carries several HarmonyPatch
                // attributes; Lib.Harmony merges them into one. The others are patched here.
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    var attributes = method.GetCustomAttributes<HarmonyPatch>().ToList();
                    if (attributes.Count < 2)
                    {
                        continue;
                    }
                    var patch = new HarmonyMethod(method);
                    // Only a HarmonyPrefix attribute makes a prefix here. Any other method, even
                    // one named Prefix or a finalizer, goes onto these extra targets as a postfix,
                    // while HarmonyX applies each as its own kind.
                    var isPrefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
                    foreach (var attribute in attributes)
                    {
                        var info = attribute.info;
                        var target = info.methodType switch
                        {
                            MethodType.Getter => AccessTools.DeclaredPropertyGetter(info.declaringType, info.methodName),
                            MethodType.Setter => AccessTools.DeclaredPropertySetter(info.declaringType, info.methodName),
                            _ => AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes),
                        };
                        var patches = Harmony.GetPatchInfo(target);
                        if (patches == null || !patches.Prefixes.Concat(patches.Postfixes).Any(p => p.PatchMethod == method))
                        {
                            harmony.Patch(target, isPrefix ? patch : null, isPrefix ? null : patch);
                        }
                    }
                }
                return harmony;
            }
        }
    }
}
