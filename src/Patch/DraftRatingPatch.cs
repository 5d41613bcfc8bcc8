/*
 * Harmony patches that turn each draft card's collection label into a toggle between owned counts
 * and draft statistics. UpdateCardCollectionInfo is replaced outright. With show true it flips the
 * mode held in a static flag, and with show false it redraws the current mode; opening the alt
 * view and finishing card setup both route through it. The statistics mode fetches event ratings
 * asynchronously and writes colored text into each label. Room state changes clear cached ratings,
 * and deck view updates store the main deck's color tally when advanced ratings are on.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Extensions;
using Wotc.Mtga.Wrapper.Draft;
using Wotc.Mtgo.Gre.External.Messaging;
using MtgaMod.Model;
using DraftRatingManager = MtgaMod.Manager.DraftRatingManager;
using Log = MtgaMod.Helper.Log;

namespace MtgaMod.Patch
{
    internal class DraftRatingPatch
    {
        /// <summary>
        /// Mode shared across calls: true shows owned counts, false shows statistics. It starts
        /// false, so the first redraw shows statistics.
        /// </summary>
        private static bool nowShowCollectionInfoState;

        /// <summary>
        /// 设置选牌界面卡牌评分
        /// </summary>
        private static async Task SetCardRating(DraftPackHolder draftPackHolder, CardDatabase cardDatabase, string[] eventNameParts)
        {
            // The first two parts of the event name select the ratings. With fewer than two parts,
            // the index throws inside this async method, which faults the task and is logged by
            // the caller's continuation.
            var draftInfo = await DraftRatingManager.GetCardRatingMapAsync(eventNameParts[0], eventNameParts[1], DraftDeckColorEnum.NONE);
            foreach (var cardView in draftPackHolder.GetAllCardViews())
            {
                // Asks for the en-US title so the lookup key is the English card name whatever the
                // client language.
                var cardTitle = cardDatabase.CardTitleProvider.GetCardTitle(cardView.Card.GrpId,
                    null, true, "en-US", false);
                DraftCardData cardData;
                var avgData = draftInfo.AvgData;
                // GetCardData never returns null, so a card without ratings still renders, showing
                // the placeholder in white in advanced mode.
                draftInfo.GetCardData(cardTitle, out cardData);
                // Advanced mode shows three colored lines; simple mode shows only the
                // drawn-improvement value.
                if (Config.Configuration.AdvancedDraftRating.Value)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine(
                        $"IIH:<color=\"{GetDataColor(cardData.DrawnImprovementWinRate, avgData.DrawnImprovementWinRate)}\"><size=90%>{cardData.DrawnImprovementWinRate.ToText()}</size></color>");
                    sb.AppendLine(
                        $"GIHWR:<color=\"{GetDataColor(cardData.EverDrawnWinRate, avgData.EverDrawnWinRate)}\"><size=90%>{cardData.EverDrawnWinRate.ToText()}</size></color>");
                    sb.Append(
                        $"ATA:<color=\"{GetDataColor(cardData.AvgPick, avgData.AvgPick, false)}\"><size=90%>{cardData.AvgPick.ToText()}</size></color>");

                    // These label objects are private fields on the card view, read by name
                    // through reflection.
                    var collectionAnchor = Traverse.Create(cardView.CardView).Field("_collectionAnchor").GetValue<GameObject>();
                    var collectionCheckMark = Traverse.Create(cardView.CardView).Field("_collectionCheckMark").GetValue<GameObject>();
                    var collectionText = Traverse.Create(cardView.CardView).Field("_collectionText").GetValue<TMP_Text>();

                    collectionText.SetText(sb.ToString());
                    collectionAnchor.UpdateActive(true);
                    collectionCheckMark.UpdateActive(false);
                    collectionText.transform.parent.gameObject.UpdateActive(true);
                    // The small font, right alignment and moved, tripled-scale parent make room
                    // for three lines. Position and scale are set to absolute values, keeping z,
                    // so repeated redraws do not accumulate.
                    collectionText.fontSize = 0.18f;
                    collectionText.horizontalAlignment = HorizontalAlignmentOptions.Right;
                    var localPosition = collectionText.transform.parent.parent.gameObject.transform.localPosition;
                    collectionText.transform.parent.parent.gameObject.transform.localPosition = new Vector3(-3.7f, -5.25f, localPosition.z);
                    var localScale = collectionText.transform.parent.parent.gameObject.transform.localScale;
                    collectionText.transform.parent.parent.gameObject.transform.localScale = new Vector3(3f, 3f, localScale.z);
                }
                else
                {
                    // Stays as question marks, uncolored, when the card has no drawn-improvement
                    // value.
                    var improvementStr = "???";
                    if (cardData.DrawnImprovementWinRate.HasValue)
                    {
                        double winRate = cardData.DrawnImprovementWinRate.Value;
                        improvementStr = $"<color=\"{GetDataColor(cardData.DrawnImprovementWinRate, avgData.DrawnImprovementWinRate)}\"><size=90%>{winRate.ToString("F1")}</size></color>";
                    }
                    

                    var collectionAnchor = Traverse.Create(cardView.CardView).Field("_collectionAnchor").GetValue<GameObject>();
                    var collectionCheckMark = Traverse.Create(cardView.CardView).Field("_collectionCheckMark").GetValue<GameObject>();
                    var collectionText = Traverse.Create(cardView.CardView).Field("_collectionText").GetValue<TMP_Text>();

                    collectionAnchor.UpdateActive(true);
                    collectionCheckMark.UpdateActive(false);
                    collectionText.transform.parent.gameObject.UpdateActive(true);
                    var localPosition = collectionText.transform.parent.gameObject.transform.localPosition;
                    collectionText.transform.parent.gameObject.transform.localPosition = new Vector3(localPosition.x, localPosition.y, localPosition.z);
                    collectionText.SetText(improvementStr);
                }
            }
        }

        /// <summary>
        /// 清空
        /// </summary>
        [HarmonyPatch(typeof(MatchManager), nameof(MatchManager.OnCurrentRoomStateChanged))]
        [HarmonyPostfix]
        private static void Postfix_MatchManager_OnCurrentRoomStateChanged()
        {
            try
            {
                // Drops the cached ratings and the AbilityHangerPatch cache on every room state
                // change. Catching here keeps an error from propagating into the game's handler.
                DraftRatingManager.Clear();
                AbilityHangerPatch.ClearCache();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// 设置卡牌完成时刷新卡牌信息显示
        /// </summary>
        [HarmonyPatch(typeof(DraftContentController), "SettingCards_OnComplete")]
        [HarmonyPrefix]
        private static void Prefix_DraftContentController_SettingCards_OnComplete(ref DraftContentController __instance)
        {
            try
            {
                // Before the original method runs, this redraws the labels in the current mode;
                // show false does not flip it.
                Traverse.Create(__instance).Method("UpdateCardCollectionInfo", false).GetValue(false);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        [HarmonyPatch(typeof(DraftContentController), "OnApplicationFocus")]
        [HarmonyPrefix]
        private static bool Prefix_DraftContentController_OnApplicationFocus()
        {
            // Returning false skips the original focus handler entirely.
            return false;
        }

        /// <summary>
        /// 打开替代视图时切换卡牌信息显示
        /// </summary>
        [HarmonyPatch(typeof(DraftContentController), "OnOpenAltView")]
        [HarmonyPrefix]
        private static bool Prefix_DraftContentController_OnOpenAltView(ref DraftContentController __instance,
            ref DraftPackHolder ____draftPackHolder)
        {
            try
            {
                // While the pack animates the request is ignored, so the press neither redraws nor
                // flips the mode.
                if (!____draftPackHolder.IsAnimating)
                {
                    Traverse.Create(__instance).Method("UpdateCardCollectionInfo", true).GetValue(true);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // The original alt-view handler never runs: opening flips the label mode instead, and
            // closing does nothing.
            return false;
        }

        [HarmonyPatch(typeof(DraftContentController), "OnCloseAltView")]
        [HarmonyPrefix]
        private static bool Prefix_DraftContentController_OnCloseAltView()
        {
            return false;
        }

        /// <summary>
        /// Replaces the original method. When show is true the mode flips; when it is false the
        /// current mode is redrawn. Example: if ratings are showing and show is true,
        /// showCollectionInfo is true and counts are drawn.
        /// </summary>
        [HarmonyPatch(typeof(DraftContentController), "UpdateCardCollectionInfo")]
        [HarmonyPrefix]
        private static bool Prefix_DraftContentController_UpdateCardCollectionInfo(ref bool show,
            ref bool ____showCollectionInfo,
            ref DraftPackHolder ____draftPackHolder, ref InventoryManager ____inventoryManager,
            ref DraftDeckManager ____draftDeckManager,
            ref Wotc.Mtga.Events.LimitedPlayerEvent ____limitedEvent, ref CardDatabase ____cardDatabase)
        {
            // The triple-underscore parameters are Harmony's injection of the controller's private
            // fields with the same names, minus one underscore.
            bool showCollectionInfo = false;
            if (show)
            {
                showCollectionInfo = !nowShowCollectionInfoState;
            }
            else
            {
                showCollectionInfo = nowShowCollectionInfoState;
            }

            try
            {
                if (showCollectionInfo)
                {
                    foreach (var cardView in ____draftPackHolder.GetAllCardViews())
                    {
                        // Owned count is inventory plus the copies already drafted into the main
                        // deck and sideboard.
                        var deck = ____draftDeckManager.GetDeck();

                        // A card missing from the inventory leaves num at 0.
                        ____inventoryManager.Cards.TryGetValue(cardView.Card.GrpId, out var num);
                        num += deck.MainDeckIds.Count(id => id == cardView.Card.GrpId);
                        num += deck.SideboardIds.Count(id => id == cardView.Card.GrpId);
                        var maxCollected = cardView.Card.Printing.MaxCollected;
                        // Clamped to the printing's maximum: 3 owned plus 2 drafted with a max of
                        // 4 shows 4 of 4.
                        cardView.CardView.ShowCollectionInfo(true, Math.Min(num, maxCollected), maxCollected);
                    }
                }
                else
                {
                    // Without a draft pod there is no event name, so the method exits and leaves
                    // the mode unchanged.
                    if (____limitedEvent == null || ____limitedEvent.DraftPod == null)
                    {
                        return false;
                    }
                    // The pod's private event id is the fallback name; InternalEventName takes
                    // precedence when it is present.
                    var eventName = Traverse.Create(____limitedEvent.DraftPod).Field("_eventId").GetValue<string>();
                    if (____limitedEvent.DraftPod.InternalEventName == null && eventName == null) return false;
                    if (____limitedEvent.DraftPod.InternalEventName != null)
                    {
                        eventName = ____limitedEvent.DraftPod.InternalEventName;
                    }

                    // Splitting a name such as A_B_C gives A, B and C, and SetCardRating uses only
                    // the first two.
                    var eventNameParts = eventName.Split('_');
                    #pragma warning disable CS4014
                    // Not awaited, so the labels are filled in later. Exceptions inside
                    // SetCardRating never reach the catch below, and are logged when it fails.
                    SetCardRating(____draftPackHolder, ____cardDatabase, eventNameParts).ContinueWith(task => Log.Error(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    #pragma warning restore CS4014
                }

                // Both the static flag and the controller's field record the mode just chosen, so
                // the next show=false call redraws that same mode. The flag is set before the
                // ratings finish loading.
                nowShowCollectionInfoState = showCollectionInfo;
                ____showCollectionInfo = nowShowCollectionInfoState;
                // Always false, so the original method never runs.
                return false;
            }
            catch(Exception e)
            {
                Log.Error(e);
                // On an error the mode flag keeps its previous value.
                return false;
            }
        }

        private static string GetDataColor(double? cardData, double? avgData, bool preferBig = true)
        {
            if (cardData.HasValue)
            {
                // When the average is null the difference is null, so value >= 0 is false and the
                // card shows red.
                var diff = cardData - avgData;
                // Average pick passes false, so the comparison is inverted. Example: card 55.3
                // against an average of 54.0 is green for win rates, while a pick of 3.0 against
                // an average of 4.0 is green for average pick; ties are green.
                var sign = preferBig ? 1 : -1;
                var value = diff * sign;
                if (value >= 0)
                {
                    return "green";
                }
                else
                {
                    return "red";
                }
            }
            // Cards with no value are shown in white.
            return "white";
        }


        /// <summary>
        /// 更新主牌色组统计
        /// </summary>
        [HarmonyPatch(typeof(DraftDeckView), nameof(DraftDeckView.UpdateDeckVisual))]
        [HarmonyPostfix]
        private static void Postfix_DraftDeckView_UpdateDeckVisual(ref Deck deck)
        {
            try
            {
                // The tally is kept only when advanced ratings are on; otherwise the stored
                // counter keeps its previous value.
                if (!Config.Configuration.AdvancedDraftRating.Value) return;
                var colorCounter = new ColorCounter();

                foreach (var card in deck.Main)
                {
                    // Entries with zero quantity are skipped; every other card's colors count once
                    // per copy.
                    if (card.Quantity > 0)
                    {
                        colorCounter.Add(card.Card.Colors, card.Quantity);
                    }
                }

                // Replaces the stored counter with this fresh tally instead of adding to it.
                DraftRatingManager.DraftColorCounter = colorCounter;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }
}
