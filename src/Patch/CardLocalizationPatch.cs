/*
 * Harmony patches that, while LocalizationManager.EnableFlag is set, point the SQL localization,
 * direct-database and card-data providers at connections and prepared commands held by
 * LocalizationManager, and hand them back before Dispose. When a look-up on the swapped connection
 * finds nothing, its postfix points the field at the matching Old* object, reruns the same method
 * on that instance, and restores the field, so a missing entry falls back to the original
 * database. The retries lock on the shared LocalizationManager objects, always in the same order,
 * so concurrent swaps on one provider can't interleave. Card id queries always run on the original
 * cards connection. The patches other than GetCardIds catch and log exceptions.
 */
using HarmonyLib;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using MtgaMod.Helper;
using MtgaMod.Manager;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Loc.CachingPatterns;
using Wotc.Mtga.Loc;

namespace MtgaMod.Patch
{
    internal class CardLocalizationPatch
    {
        /// <summary>
        /// Postfix on the constructor matching these five parameter types, so the private fields
        /// already hold the provider's own connection and enum command when they are swapped.
        /// </summary>
        [HarmonyPatch(typeof(SqlGreLocalizationProvider), MethodType.Constructor, new Type[] { typeof(SqliteConnection), typeof(Wizards.Mtga.IBILogger), typeof(ICachingPattern<ValueTuple<uint, bool>, string>), typeof(ICachingPattern<ValueTuple<string, int>, uint>), typeof(IAccountClient) })]
        [HarmonyPostfix]
        private static void Postfix_SqlGreLocalizationProvider_Constructor(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbGetEnumCommand)
        {
            // Exceptions are logged here rather than thrown back out of the provider's
            // constructor.
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                LocalizationManager.SwapGreDbConnection(ref ____dbConnection);
                // The enum command is swapped with the connection; GetEnumLocId below depends on
                // both fields holding the LocalizationManager objects.
                LocalizationManager.SwapGreDbEnumCommand(ref ____dbGetEnumCommand);

            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Runs before Dispose, so the provider disposes what its fields hold afterwards. Each
        /// field is passed back through the same Swap call only while it still holds the
        /// LocalizationManager object; a field that points elsewhere is left alone.
        /// </summary>
        [HarmonyPatch(typeof(SqlGreLocalizationProvider), "Dispose")]
        [HarmonyPrefix]
        private static void Prefix_SqlGreLocalizationProvider_Dispose(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbGetEnumCommand)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                if (____dbConnection == LocalizationManager.GreDbConnection)
                    LocalizationManager.SwapGreDbConnection(ref ____dbConnection); // 还原数据库
                if (____dbGetEnumCommand == LocalizationManager.DbGetEnumCommand)
                    LocalizationManager.SwapGreDbEnumCommand(ref ____dbGetEnumCommand); // 还原命令
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Only an empty or null result triggers a retry of the same locId and formatting flag with
        /// "en-US" against the original connection; a found text passes through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(SqlGreLocalizationProvider), "GetLocalizedText")]
        [HarmonyPostfix]
        private static void Postfix_SqlGreLocalizationProvider_GetLocalizedText(ref SqlGreLocalizationProvider __instance, ref string __result, ref uint locId, ref bool formatted, ref SqliteConnection ____dbConnection, ref Dictionary<string, SqliteCommand> ____selectCommandsByLangCode)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;
                // 找到结果不处理
                if (!string.IsNullOrEmpty(__result)) return;

                // Monitor locks are re-entrant, so the nested GetLocalizedText call below can
                // reach this postfix again on the same thread without blocking.
                lock (LocalizationManager.GreDbConnection)
                {
                    lock (LocalizationManager.OldGreDbConnection)
                    {
                        // swap
                        if (____dbConnection == LocalizationManager.GreDbConnection)
                        {
                            // A cached en-US select command bound to the translated connection is
                            // dropped, so the retry doesn't run that command against the
                            // translated database.
                            if (____selectCommandsByLangCode.TryGetValue(Languages.ShortLangCodes["en-US"], out SqliteCommand oldValue) && oldValue.Connection == LocalizationManager.GreDbConnection)
                                ____selectCommandsByLangCode.Remove(Languages.ShortLangCodes["en-US"]);

                            ____dbConnection = LocalizationManager.OldGreDbConnection;
                            // This call re-enters this postfix; by then the field holds
                            // OldGreDbConnection, so the equality check fails and the nested
                            // postfix returns without swapping again.
                            __result = __instance.GetLocalizedText(locId, "en-US", formatted);
                            // Restoring the field keeps later calls on the translated database.
                            ____dbConnection = LocalizationManager.GreDbConnection;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// An empty id set is retried with the same search terms against the original connection.
        /// </summary>
        [HarmonyPatch(typeof(SqlGreLocalizationProvider), "GetLocIdsForSearchTerms")]
        [HarmonyPostfix]
        private static void Postfix_SqlGreLocalizationProvider_GetLocIdsForSearchTerms(ref SqlGreLocalizationProvider __instance, ref HashSet<uint> __result, ref string substring, ref IList<string> additionalSubstrings, ref SqliteConnection ____dbConnection)
        {
            // The count check assumes the original method returned a set; any exception ends up in
            // the catch below.
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;
                // 找到结果不处理
                if (__result.Count != 0) return;

                // Same lock order as the other retries: translated connection first, then the
                // original one.
                lock (LocalizationManager.GreDbConnection)
                {
                    lock (LocalizationManager.OldGreDbConnection)
                    {
                        // swap
                        if (____dbConnection == LocalizationManager.GreDbConnection)
                        {
                            ____dbConnection = LocalizationManager.OldGreDbConnection;
                            var oldCurrentLanguage = Languages.CurrentLanguage;
                            // The method takes no language argument, so the current language is
                            // switched to "en-US" for the nested call and set back after it.
                            Languages.CurrentLanguage = "en-US";
                            __result = __instance.GetLocIdsForSearchTerms(substring, additionalSubstrings);
                            Languages.CurrentLanguage = oldCurrentLanguage;
                            ____dbConnection = LocalizationManager.GreDbConnection;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

        }


        /// <summary>
        /// An id of 0 counts as not found and is retried with the same enum name and value.
        /// </summary>
        [HarmonyPatch(typeof(SqlGreLocalizationProvider), "GetEnumLocId")]
        [HarmonyPostfix]
        private static void Postfix_SqlGreLocalizationProvider_GetEnumLocId(ref SqlGreLocalizationProvider __instance, ref uint __result, ref string enumName, ref int enumVal, ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbGetEnumCommand)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;
                // 找到结果不处理
                if (__result != 0) return;

                lock (LocalizationManager.GreDbConnection)
                {
                    lock (LocalizationManager.OldGreDbConnection)
                    {
                        // swap
                        if (____dbConnection == LocalizationManager.GreDbConnection)
                        {
                            ____dbConnection = LocalizationManager.OldGreDbConnection;
                            // The enum command is swapped as well, so the nested query goes
                            // through the original command rather than the one on the translated
                            // connection.
                            ____dbGetEnumCommand = LocalizationManager.OldDbGetEnumCommand;
                            var oldCurrentLanguage = Languages.CurrentLanguage;
                            Languages.CurrentLanguage = "en-US";
                            __result = __instance.GetEnumLocId(enumName, enumVal);
                            Languages.CurrentLanguage = oldCurrentLanguage;
                            ____dbConnection = LocalizationManager.GreDbConnection;
                            // Both fields are restored together, matching the state the
                            // constructor postfix set up.
                            ____dbGetEnumCommand = LocalizationManager.DbGetEnumCommand;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

        }


        /// <summary>
        /// Constructor postfix for the direct-database utilities; it swaps the connection and the
        /// three card query commands by title id, art id and expansion code.
        /// </summary>
        [HarmonyPatch(typeof(SqlDirectDatabaseUtilities), MethodType.Constructor, new Type[] { typeof(SqliteConnection), typeof(Wizards.Mtga.IBILogger), typeof(ICardDataProvider), typeof(IAbilityDataProvider), typeof(ICachingPattern<uint, CardPrintingRecord>), typeof(ICachingPattern<uint, GreClient.CardData.CardPrintingData>), typeof(ICachingPattern<ValueTuple<uint, bool>, string>) })]
        [HarmonyPostfix]
        private static void Postfix_SqlDirectDatabaseUtilities_Constructor(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbCommandCardsByTitleId, ref SqliteCommand ____dbCommandCardsByArtId, ref SqliteCommand ____dbCommandCardsByExpansionCode)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                LocalizationManager.SwapDirectDbConnection(ref ____dbConnection);
                LocalizationManager.SwapDbCommandCardsByTitleId(ref ____dbCommandCardsByTitleId);
                LocalizationManager.SwapDbCommandCardsByArtId(ref ____dbCommandCardsByArtId);
                LocalizationManager.SwapDbCommandCardsByExpansionCode(ref ____dbCommandCardsByExpansionCode);

            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Prefix before Dispose; each of the four fields is passed back only while it still equals
        /// its LocalizationManager counterpart.
        /// </summary>
        [HarmonyPatch(typeof(SqlDirectDatabaseUtilities), "Dispose")]
        [HarmonyPrefix]
        private static void Prefix_SqlDirectDatabaseUtilities_Dispose(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbCommandCardsByTitleId, ref SqliteCommand ____dbCommandCardsByArtId, ref SqliteCommand ____dbCommandCardsByExpansionCode)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                if (____dbConnection == LocalizationManager.DirectDbConnection)
                    LocalizationManager.SwapDirectDbConnection(ref ____dbConnection); // 还原数据库连接
                if (____dbCommandCardsByTitleId == LocalizationManager.DbCommandCardsByTitleId)
                    LocalizationManager.SwapDbCommandCardsByTitleId(ref ____dbCommandCardsByTitleId); // 还原数据库命令
                if (____dbCommandCardsByArtId == LocalizationManager.DbCommandCardsByArtId)
                    LocalizationManager.SwapDbCommandCardsByArtId(ref ____dbCommandCardsByArtId); // 还原数据库命令
                if (____dbCommandCardsByExpansionCode == LocalizationManager.DbCommandCardsByExpansionCode)
                    LocalizationManager.SwapDbCommandCardsByExpansionCode(ref ____dbCommandCardsByExpansionCode); // 还原数据库命令
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Created for the instance passed in, so the call runs on that instance and its connection.
        /// </summary>
        private static Traverse GetTryGetLocIdFromLocalizedText(SqlDirectDatabaseUtilities instance)
        {
            // The third parameter type is uint& to match the method's out uint parameter; without
            // MakeByRefType that overload would not be found.
            return Traverse.Create(instance).Method("TryGetLocIdFromLocalizedText", new Type[] { typeof(string), typeof(string), typeof(uint).MakeByRefType() });
        }



        /// <summary>
        /// A false result is retried against the original connection, but only for languages other
        /// than "en-US".
        /// </summary>
        [HarmonyPatch(typeof(SqlDirectDatabaseUtilities), "TryGetLocIdFromLocalizedText")]
        [HarmonyPostfix]
        private static void Postfix_SqlDirectDatabaseUtilities_TryGetLocIdFromLocalizedText(ref SqlDirectDatabaseUtilities __instance, ref bool __result, ref string language, ref string localizedText, ref uint locId, ref SqliteConnection ____dbConnection, ref Dictionary<string, SqliteCommand> ____dbCommandGetLocIdFromEqualText, ref Dictionary<string, SqliteCommand> ____dbCommandGetLocIdFromLikeText)
        {
            // Exceptions are logged and the original result is kept.
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;
                // 找到结果不处理
                if (__result) return;
                if ("en-US".Equals(language)) return;

                // Like the other fallbacks, this retries while the field holds DirectDbConnection:
                // the field points at the original connection for the nested call only.
                lock (LocalizationManager.DirectDbConnection)
                {
                    // swap
                    if (____dbConnection == LocalizationManager.DirectDbConnection)
                    {
                        // The nested call goes through Traverse rather than a direct call on the
                        // instance.
                        ____dbConnection = LocalizationManager.OldDirectDbConnection;
                        Traverse method = GetTryGetLocIdFromLocalizedText(__instance);
                        if (method != null)
                        {
                            // If the language has no short code, shortLangCode stays null.
                            Languages.ShortLangCodes.TryGetValue(language, out string shortLangCode);
                            ____dbCommandGetLocIdFromEqualText.Remove(shortLangCode);
                            ____dbCommandGetLocIdFromLikeText.Remove(shortLangCode);
                            // Reflection writes out-parameter values back into the argument array,
                            // so param[2] holds the id set by the nested call.
                            object[] param = new object[] { language, localizedText, locId };
                            __result = (bool)method.GetValue(param);
                            // The found id replaces the postfix's ref locId, so the original
                            // caller sees it.
                            locId = (uint)param[2];
                            // The nested call's commands are on the original connection: dropped
                            // too, so the next look-up prepares them on the translated one.
                            ____dbCommandGetLocIdFromEqualText.Remove(shortLangCode);
                            ____dbCommandGetLocIdFromLikeText.Remove(shortLangCode);
                        }
                        // Restored even when the method lookup returned null, so the field never
                        // stays on the original connection after this block.
                        ____dbConnection = LocalizationManager.DirectDbConnection;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

        }


        /// <summary>
        /// Constructor postfix for the card data provider; it swaps the connection and the record
        /// command it runs card look-ups through.
        /// </summary>
        [HarmonyPatch(typeof(SqlCardDataProvider), MethodType.Constructor, new Type[] { typeof(SqliteConnection), typeof(Wizards.Mtga.IBILogger), typeof(IAbilityDataProvider), typeof(ICachingPattern<uint, CardPrintingRecord>), typeof(ICachingPattern<uint, GreClient.CardData.CardPrintingData>) })]
        [HarmonyPostfix]
        private static void Postfix_SqlCardDataProvider_Constructor(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbRecordCommand)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                LocalizationManager.SwapCardsDbConnection(ref ____dbConnection);
                LocalizationManager.SwapCardsDbRecordCommand(ref ____dbRecordCommand);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Prefix before Dispose; the connection and record command are passed back only while they
        /// still hold the LocalizationManager objects.
        /// </summary>
        [HarmonyPatch(typeof(SqlCardDataProvider), "Dispose")]
        [HarmonyPrefix]
        private static void Prefix_SqlCardDataProvider_Dispose(ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbRecordCommand)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;

                // swap
                if (____dbConnection == LocalizationManager.CardsDbConnection)
                    LocalizationManager.SwapCardsDbConnection(ref ____dbConnection); // 还原数据库连接
                if (____dbRecordCommand == LocalizationManager.DbRecordCommand)
                    LocalizationManager.SwapCardsDbRecordCommand(ref ____dbRecordCommand); // 还原数据库命令

            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// A record with TitleId 0 counts as not found and is fetched again by the same id and skin
        /// code from the original cards database.
        /// </summary>
        [HarmonyPatch(typeof(SqlCardDataProvider), "GetCardRecordById")]
        [HarmonyPostfix]
        private static void Postfix_SqlCardDataProvider_GetCardRecordById(ref SqlCardDataProvider __instance, ref CardPrintingRecord __result, ref uint id, ref string skinCode, ref SqliteConnection ____dbConnection, ref SqliteCommand ____dbRecordCommand, ref ICachingPattern<uint, CardPrintingRecord> ____recordsCache)
        {
            try
            {
                // 开关
                if (!LocalizationManager.EnableFlag) return;
                // 找到结果不处理
                if (__result.TitleId != 0) return;

                // Four nested locks, always in the order translated connection, original
                // connection, translated command, original command.
                lock (LocalizationManager.CardsDbConnection)
                {
                    lock (LocalizationManager.OldCardsDbConnection)
                    {
                        lock (LocalizationManager.DbRecordCommand)
                        {
                            lock (LocalizationManager.OldDbRecordCommand)
                            {
                                // swap
                                if (____dbConnection == LocalizationManager.CardsDbConnection && ____recordsCache is DictionaryCache<uint, CardPrintingRecord>)
                                {
                                    // The record for this id is removed from the dictionary cache
                                    // first, so the nested call queries the database instead of
                                    // returning the cached empty record. This is why the retry
                                    // needs the cache to be a DictionaryCache.
                                    Traverse.Create(____recordsCache as DictionaryCache<uint, CardPrintingRecord>).Field("_cache").GetValue<Dictionary<uint, CardPrintingRecord>>().Remove(id);
                                    ____dbConnection = LocalizationManager.OldCardsDbConnection;
                                    ____dbRecordCommand = LocalizationManager.OldDbRecordCommand;
                                    // Re-entry is harmless: the field now holds
                                    // OldCardsDbConnection, so the nested postfix skips the swap.
                                    __result = __instance.GetCardRecordById(id, skinCode);
                                    ____dbConnection = LocalizationManager.CardsDbConnection;
                                    ____dbRecordCommand = LocalizationManager.DbRecordCommand;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Harmony recognizes the Prefix and Postfix methods by name. This pair runs whether or not
        /// EnableFlag is set, so card id listing always reads the original database.
        /// </summary>
        [HarmonyPatch(typeof(SqlCardDataProvider), "GetCardIds")]
        internal class Patch_SqlCardDataProvider_GetCardIds
        {
            /// <summary>
            /// Swaps only while the field holds the translated connection; any other value is left
            /// as is.
            /// </summary>
            static void Prefix(ref SqliteConnection ____dbConnection)
            {
                lock (LocalizationManager.CardsDbConnection)
                {
                    lock (LocalizationManager.OldCardsDbConnection)
                    {
                        if (____dbConnection == LocalizationManager.CardsDbConnection)
                        {
                            ____dbConnection = LocalizationManager.OldCardsDbConnection;
                        }
                    }
                }
            }

            /// <summary>
            /// Swaps back only if the field still holds the original connection, which undoes
            /// exactly what the prefix did.
            /// </summary>
            static void Postfix(ref SqliteConnection ____dbConnection)
            {
                lock (LocalizationManager.CardsDbConnection)
                {
                    lock (LocalizationManager.OldCardsDbConnection)
                    {
                        if (____dbConnection == LocalizationManager.OldCardsDbConnection)
                        {
                            ____dbConnection = LocalizationManager.CardsDbConnection;
                        }
                    }
                }
            }
        }
    }
}
