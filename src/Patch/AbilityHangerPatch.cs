/*
 * Harmony patches on the card hover panel. An Init postfix rebuilds the rarity-name map from the
 * game's localized strings. Before hangers are added, a prefix resolves the card's English title.
 * When both a draft type and a set code are known, it also stores an empty placeholder in both
 * rating maps and starts two lookups it does not await. The panel is then cleared and given one
 * item: rating text or pending notices if there are any, otherwise set code, rarity, internal id
 * and memo.
 */
using GreClient.CardData;
using HarmonyLib;
using System.Collections.Generic;
using System.Text;
using Wotc.Mtga.Loc;
using Wotc.Mtga.DuelScene;
using Wotc.Mtgo.Gre.External.Messaging;
using System;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Cards.Database.Adapter;
using System.Threading.Tasks;
using UnityEngine;
using MtgaMod.Manager;

namespace MtgaMod.Patch
{
    internal class AbilityHangerPatch
    {
        // 卡名及内容
        public static Dictionary<string, string> _draftInfoMap = new Dictionary<string, string>();
        /// <summary>
        /// Both maps are keyed by English card title; an empty value marks a lookup still running,
        /// and this one holds the colour-inferred variant.
        /// </summary>
        public static Dictionary<string, string> _inferredDraftInfoMap = new Dictionary<string, string>();

        /// <summary>
        /// Entries otherwise outlive a draft, and RefreshCardView reads the maps whether or not a
        /// draft is active.
        /// </summary>
        public static void ClearCache()
        {
            _draftInfoMap.Clear();
            _inferredDraftInfoMap.Clear();
        }

        // 翻译稀有度
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AbilityHangerBase), "Init")]
        private static void Postfix_AbilityHangerBase_Init(ref IClientLocProvider ____locManager)
        {
            try
            {
                // 汉化稀有度
                ModManager.RarityNameMap = new Dictionary<CardRarity, string>
                {
                    { CardRarity.Other, "无" },
                    { CardRarity.Land, ____locManager.GetLocalizedText("Enum/TypeKind/TypeKind_Land") },
                    { CardRarity.Common, ____locManager.GetLocalizedText("Enum/Rarity/Common") },
                    { CardRarity.Uncommon, ____locManager.GetLocalizedText("Enum/Rarity/Uncommon") },
                    { CardRarity.Rare, ____locManager.GetLocalizedText("Enum/Rarity/Rare") },
                    { CardRarity.MythicRare, ____locManager.GetLocalizedText("Enum/Rarity/MythicRare") }
                };
            }
            catch (Exception ex)
            {
                Helper.Log.Error(ex);
            }
        }

        // 设置pick_info到字典
        public async static Task SetPickInfo(string cardName, IReadOnlyList<CardColor> cardColors = null)
        {
            // A colour list selects the inferred map; the awaited result replaces the placeholder,
            // and any exception stays in the returned Task rather than reaching the caller's try
            // block.
            if (cardColors != null)
            {
                _inferredDraftInfoMap[cardName] = await DraftRatingManager.GetPickInfoByInferredColorAsync(cardName, cardColors);
            }
            else
            {
                _draftInfoMap[cardName] = await DraftRatingManager.GetPickInfoAsync(cardName);
            }
        }

        public static void RefreshCardView(string cardName, BASE_CDC cardView, AbilityHangerView view)
        {
            // 拼合两部分信息
            var stringBuilder = new StringBuilder();
            if (_draftInfoMap.ContainsKey(cardName))
            {
                // Non-empty text is shown as is, the empty placeholder gives a pending notice, and
                // a null value adds nothing.
                if (!string.IsNullOrEmpty(_draftInfoMap[cardName]))
                {
                    stringBuilder.Append(_draftInfoMap[cardName]);
                }
                else if (_draftInfoMap[cardName] == "")
                {
                    stringBuilder.AppendLine($"<size=100%>轮抓数据获取中，稍后再看看...</size>");
                }
            }
            if (_inferredDraftInfoMap.ContainsKey(cardName))
            {
                if (!string.IsNullOrEmpty(_inferredDraftInfoMap[cardName]))
                {
                    // Half-size blank line separating the two blocks, written even when the first
                    // block is empty.
                    stringBuilder.AppendLine($"<size=50%> </size>");
                    stringBuilder.Append(_inferredDraftInfoMap[cardName]);
                }
                else if (_inferredDraftInfoMap[cardName] == "" && Config.Configuration.AdvancedDraftRating.Value)
                {
                    // The inferred pending notice appears only with AdvancedDraftRating on;
                    // otherwise a pending inferred entry adds nothing.
                    stringBuilder.AppendLine($"<size=50%> </size>");
                    stringBuilder.AppendLine($"<size=100%>推断色组数据获取中，稍后再看看...</size>");
                }
            }

            //  刷新
            view.CleanupAllHangers();
            // Empty output means no usable rating text, so the panel falls back to plain card
            // details.
            if (stringBuilder.Length == 0)
            {
                var model = cardView.Model;
                // The ?. covers only a map that Init has not built yet, leaving the rarity blank.
                var rarityName = ModManager.RarityNameMap?[model.Rarity];

                // The memo text is appended right after the id with no separator.
                var info = $"系列代码：{model.ExpansionCode}\n稀有度：{rarityName}\n内部编号：{model.GrpId}{CardMemoManager.GetCardMemo(cardName)}";
                view.CreateHangerItem("Mod卡牌信息", false, info, false, "", false, null);
            }
            else
            {
                view.CreateHangerItem("Mod轮抓信息<size=50%>(数据提供:17lands)</size>", false, stringBuilder.ToString(), false, "", false, null);
            }
        }

        // 悬浮提示
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AbilityHangerBase), "AddHangersInternal")]
        private static void Prefix_AbilityHangerBase_AddHangersInternal(ref BASE_CDC cardView, ref ICardDatabaseAdapter ____cardDatabase, ref AbilityHangerView ____view)
        {
            try
            {
                var model = cardView.Model;
                // Asks for the en-US title so map keys stay the same whatever language the client
                // shows.
                var cardName = ____cardDatabase.CardTitleProvider.GetCardTitle(model.GrpId, null, true, "en-US", false);
                var cardColor = model.Colors;
                if (DraftRatingManager.OnGoingDraftType != null && DraftRatingManager.OnGoingSetCode != null)
                {
                    // The placeholder is set first, so RefreshCardView below shows the pending
                    // notice unless the lookup has already finished synchronously.
                    _draftInfoMap[cardName] = "";
                    SetPickInfo(cardName);

                    _inferredDraftInfoMap[cardName] = "";
                    SetPickInfo(cardName, cardColor);
                }
                //  刷新
                RefreshCardView(cardName, cardView, ____view);
            }
            catch (Exception ex)
            {
                Helper.Log.Error(ex);
            }
        }
    }

}
