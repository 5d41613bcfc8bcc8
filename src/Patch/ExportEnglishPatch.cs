/*
 * Harmony prefixes that make deck export write English text whatever the client language is. The
 * four section-label methods return the en-US string for their loc key. The per-section export
 * writes each card line using the card's English title. Each prefix returns false to skip the
 * game's method once it has set the result. On any exception it logs the error and returns true,
 * so the game's own method produces the output instead.
 */
using HarmonyLib;
using MtgaMod.Helper;
using System;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Loc;

namespace MtgaMod.Patch
{
    class ExportEnglishPatch
    {

        [HarmonyPatch(typeof(WrapperDeckUtilities), nameof(WrapperDeckUtilities.GetCommanderLabel))]
        [HarmonyPrefix]
        static bool Prefix_WrapperDeckUtilities_GetCommanderLabel(ref string __result, ref IClientLocProvider localizationManager)
        {
            try
            {
                // The key is looked up with en-US given explicitly, so the label stays English
                // even while the client runs in another language; returning false keeps this
                // __result and skips the game's label method.
                __result = localizationManager.GetLocalizedTextForLanguage("MainNav/DeckBuilder/Commander", "en-US");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                // Returning true lets the game's own label method run, so a failed lookup falls
                // back to the game's localized label instead of leaving __result unset.
                return true;
            }
        }

        [HarmonyPatch(typeof(WrapperDeckUtilities), nameof(WrapperDeckUtilities.GetCompanionLabel))]
        [HarmonyPrefix]
        static bool Prefix_WrapperDeckUtilities_GetCompanionLabel(ref string __result, ref IClientLocProvider localizationManager)
        {
            try
            {
                __result = localizationManager.GetLocalizedTextForLanguage("MainNav/DeckBuilder/Companion", "en-US");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WrapperDeckUtilities), nameof(WrapperDeckUtilities.GetMainLabel))]
        [HarmonyPrefix]
        static bool Prefix_WrapperDeckUtilities_GetMainLabel(ref string __result, ref IClientLocProvider localizationManager)
        {
            try
            {
                __result = localizationManager.GetLocalizedTextForLanguage("MainNav/DeckBuilder/Deck_Label", "en-US");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WrapperDeckUtilities), nameof(WrapperDeckUtilities.GetSideboardLabel))]
        [HarmonyPrefix]
        static bool Prefix_WrapperDeckUtilities_GetSideboardLabel(ref string __result, ref IClientLocProvider localizationManager)
        {
            try
            {
                __result = localizationManager.GetLocalizedTextForLanguage("MainNav/DeckBuilder/Sideboard_Label", "en-US");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WrapperDeckUtilities), nameof(WrapperDeckUtilities.ToExportString_BySection))]
        [HarmonyPrefix]
        static bool Prefix_WrapperDeckUtilities_ToExportString_BySection(ref System.Text.StringBuilder builder, ref System.Collections.Generic.List<Wizards.Mtga.FrontDoorModels.CardInDeck> cardCollection, ref ICardDatabaseAdapter db)
        {
            // The section's lines already appended are dropped before the game's version runs.
            var length = builder.Length;
            try
            {
                var languageCode = "en-US";
                foreach (var item in cardCollection)
                {
                    // An exception from either lookup, for any card in the section, jumps to the
                    // catch block, which hands the whole section back to the game.
                    var cardData = db.CardDataProvider.GetCardPrintingById(item.Id);
                    // Each line is the quantity, the English title, the set code in parentheses
                    // and the collector number; for example, 4 copies of card 123 from a set coded
                    // ABC give "4 Title (ABC) 123".
                    builder.AppendLine($"{item.Quantity} {db.GreLocProvider.GetLocalizedText(cardData.TitleId, languageCode, false)} ({cardData.ExpansionCode}) {cardData.CollectorNumber}");
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e);
                builder.Length = length;
                return true;
            }
        }
    }
}
