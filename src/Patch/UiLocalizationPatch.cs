/*
 * While LocalizationManager.EnableFlag is set, the game's SQL localization manager reads from a
 * replacement SQLite connection held by LocalizationManager. The constructor postfix swaps that
 * connection into the manager's private field. The Dispose prefix swaps it back before disposal. A
 * failed text lookup is retried once in en-US against the old connection, and the field is then
 * pointed back at the replacement.
 */
using HarmonyLib;
using Microsoft.Data.Sqlite;
using MtgaMod.Helper;
using MtgaMod.Manager;
using System;
using Wotc.Mtga.Loc;

namespace MtgaMod.Patch
{
    class UiLocalizationPatch
    {
        [HarmonyPatch(typeof(SqlLocalizationManager), MethodType.Constructor, new Type[] { typeof(string), typeof(Wizards.Mtga.IBILogger), typeof(CachingPatterns.ICachingPattern<string, string>), typeof(Wotc.Mtga.Extensions.ISqlHelper) })]
        [HarmonyPostfix]
        static void Postfix_SqlLocalizationManager_Constructor(ref SqliteConnection ____dbConnection)
        {
            try
            {
                if (LocalizationManager.EnableFlag)
                {
                    // The private field is passed by ref, so LocalizationManager can replace the
                    // manager's connection in place.
                    LocalizationManager.SwapClientLocalizationConnection(ref ____dbConnection);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        //restore original dbConnection for game to dispose
        [HarmonyPatch(typeof(SqlLocalizationManager), nameof(SqlLocalizationManager.Dispose))]
        [HarmonyPrefix]
        static void Prefix_SqlLocalizationManager_Dispose(ref SqliteConnection ____dbConnection)
        {
            try
            {
                // The identity check makes this a no-op when the field no longer holds the
                // replacement connection.
                if (LocalizationManager.EnableFlag && ____dbConnection == LocalizationManager.ClientLocalizationConnection)
                {
                    LocalizationManager.SwapClientLocalizationConnection(ref ____dbConnection);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(SqlLocalizationManager), nameof(SqlLocalizationManager.TryGetLocalizedTextForLanguage))]
        [HarmonyPostfix]
        static void Postfix_SqlLocalizationManager_TryGetLocalizedTextForLanguage(ref SqlLocalizationManager __instance, ref bool __result, ref string key, ref string overrideLangCode, ref System.ValueTuple<string, string>[] locParams, ref string loc, ref SqliteConnection ____dbConnection)
        {
            try
            {
                if (!LocalizationManager.EnableFlag)
                {
                    return;
                }
                // Successful lookups are left untouched; only misses get the retry below.
                if (__result)
                {
                    return;
                }
                // Both connections are locked, the replacement first, so retries on different
                // threads are serialized while the field is briefly pointed at the old connection.
                lock (LocalizationManager.ClientLocalizationConnection)
                {
                    lock (LocalizationManager.OldClientLocalizationConnection)
                    {
                        if (____dbConnection == LocalizationManager.ClientLocalizationConnection)
                        {
                            ____dbConnection = LocalizationManager.OldClientLocalizationConnection;
                            //重新尝试
                            __result = __instance.TryGetLocalizedTextForLanguage(key, "en-US", locParams, out loc);
                            // The field is pointed back at the replacement before the locks are
                            // released, so later lookups use it again.
                            ____dbConnection = LocalizationManager.ClientLocalizationConnection;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }
}
