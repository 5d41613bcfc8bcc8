/*
 * Replaces the set collection completeness check so it always reports complete, without running
 * the original.
 */
using HarmonyLib;
using System;
using Wotc.Mtga.Loc;
using MtgaMod.Config;
using MtgaMod.Helper;
using MtgaMod.Manager;

namespace MtgaMod.Patch
{
    internal class CollectionUseFourPatch
    {
        [HarmonyPatch(typeof(SetCollectionControllerLogic), "IsCollectionComplete", new Type[] { typeof(string), typeof(Core.Meta.MainNavigation.Profile.SetCollectionMetrics), typeof(Core.Meta.MainNavigation.Profile.CountMode), typeof(bool) })]
        [HarmonyPrefix]
        private static bool Prefix_SetCollectionControllerLogic_IsCollectionComplete(ref bool __result)
        {
            try
            {
                // Setting __result and returning false skips the original method.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                // On an error the original method runs as a fallback.
                return true;
            }

        }
    }
}
