/*
 * Makes new decks use the format in Configuration.DefaultFormat, both from the deck manager's
 * create button and from the deck builder's new-deck action. It does this by building the deck
 * with DeckFormatUtils and opening the deck builder directly, instead of running the original
 * handlers.
 */
using Core.Code.Decks;
using HarmonyLib;
using System;
using MtgaMod.Config;
using MtgaMod.Helper;
using Wizards.Mtga.Decks;
using Wizards.MDN;
using Wizards.Mtga.Format;

namespace MtgaMod.Patch
{
    internal class DefaultFormatPatch
    {
        [HarmonyPatch(typeof(DeckManagerController), "OnCreateDeck")]
        [HarmonyPrefix]
        private static bool Prefix_DeckManagerController_OnCreateDeck(ref DeckManagerController __instance, ref int ____selectedBucket, ref FormatManager ____formatManager, ref DecksManager ____decksManager)
        {
            try
            {
                // The private New_GoToDeckBuilder(Client_Deck, bool) is called through Traverse.
                var method = Traverse.Create(__instance).Method("New_GoToDeckBuilder", new Type[] { typeof(Client_Deck), typeof(bool) });
                if (method != null)
                {
                    // Only bucket 0 is replaced; any other selected bucket, or a failed method
                    // lookup, falls through to the original handler.
                    if (____selectedBucket == 0)
                    {
                        string format = Configuration.DefaultFormat.Value;
                        // GetSafeFormat resolves the configured name to a format object for the
                        // new deck.
                        var clientDeck = DeckFormatUtils.NewDeck(____formatManager.GetSafeFormat(format), ____decksManager);
                        // The second argument passes whether the configured format name is
                        // ambiguous.
                        method.GetValue(new object[] { clientDeck, format.IsAmbiguous() });
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WrapperDeckBuilder), "OnNewDeck")]
        [HarmonyPrefix]
        private static bool Prefix_WrapperDeckBuilder_OnNewDeck(ref WrapperDeckBuilder __instance, ref DecksManager ____decksManager, ref FormatManager ____formatManager)
        {
            try
            {
                // When the deck limit error is shown, nothing else happens.
                if (!____decksManager.ShowDeckLimitError())
                {
                    string format = Configuration.DefaultFormat.Value;
                    var clientDeck = DeckFormatUtils.NewDeck(____formatManager.GetSafeFormat(format), ____decksManager);
                    DeckBuilderContext newDeckContext = new DeckBuilderContext(DeckServiceWrapperHelpers.ToAzureModel(clientDeck));
                    SceneLoader.GetSceneLoader().GoToDeckBuilder(newDeckContext, true);
                    AudioManager.PlayAudio(WwiseEvents.sfx_ui_generic_click, __instance.gameObject);
                }
                // The original OnNewDeck is skipped in both branches; it only runs after an
                // exception.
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
