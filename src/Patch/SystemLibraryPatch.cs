/*
 * Patches two system library calls that expose machine details: AssemblyName creation is told not
 * to fill in the code base, and the DomainName reported by IPGlobalProperties is replaced with a
 * fixed string.
 */
using HarmonyLib;
using MtgaMod.Helper;
using System;
using System.Net.NetworkInformation;
using System.Reflection;

namespace MtgaMod.Patch
{
    class SystemLibraryPatch
    {
        private const string HOSTNAME = "DESKTOP";
        [HarmonyPatch(typeof(System.Reflection.AssemblyName), "Create")]
        [HarmonyPrefix]
        static void Prefix_AssemblyName_Create(ref bool fillCodebase)
        {
            try
            {
                // Setting the ref argument in a prefix makes Create run with fillCodebase false,
                // so the names it builds carry no code base.
                fillCodebase = false;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch]
        internal class DomainNamePatch
        {
            //mask hostname
            static MethodBase TargetMethod()
            {
                // The getter is resolved on the runtime type returned by GetIPGlobalProperties,
                // because IPGlobalProperties is abstract and the platform-specific subclass holds
                // the implementation.
                return AccessTools.PropertyGetter(IPGlobalProperties.GetIPGlobalProperties().GetType(), "DomainName");
            }

            [HarmonyPrefix]
            static bool Patch_IPGlobalProperties_DomainName_Getter(ref string __result)
            {
                try
                {
                    // Every caller receives HOSTNAME, and the real getter is skipped.
                    __result = HOSTNAME;
                    return false;
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    return true;
                }
            }

        }
    }
}
