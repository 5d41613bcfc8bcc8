/*
 * Fetches card statistics from the 17lands card_data API for the current draft's set and event
 * type, caches them per set, type and colour group, and formats per-card summaries as rich-text
 * strings. The first GetCardRatingMapAsync call records the ongoing set and draft type, which both
 * GetPickInfo methods then read; Clear resets them along with the colour counter. Each fetch goes
 * through TryFetchCardRatingAsync, which marks its key as started before awaiting
 * FetchCardRatingAsync, so a key is requested at most once. FetchCardRatingAsync drops low-sample
 * rows and stores the result under the same key format.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Wotc.Mtgo.Gre.External.Messaging;
using MtgaMod.Config;
using MtgaMod.Helper;
using MtgaMod.Model;
using System;

namespace MtgaMod.Manager
{
    /// <summary>
    /// 用于处理轮抓中卡牌评分
    /// </summary>
    internal static class DraftRatingManager
    {
        /// <summary>
        /// One client instance is shared by every request.
        /// </summary>
        private readonly static HttpClient _client = new HttpClient();
        /// <summary>
        /// Keys are "set_type" or "set_type_colour"; entries are only added after a successful
        /// response, and Clear leaves them in place, so data is reused across drafts.
        /// </summary>
        private readonly static Dictionary<string, DraftInfo> _cardRatingMap = new Dictionary<string, DraftInfo>();
        /// <summary>
        /// A key stays here once its request has started, whether it later succeeds or fails, so
        /// each key is requested at most once per process.
        /// </summary>
        private readonly static Dictionary<string, bool> _fetchingTask = new Dictionary<string, bool>();
        /// <summary>
        /// Placeholders are set code, event type and time period; FetchCardRatingAsync appends the
        /// optional user_group and colors parameters.
        /// </summary>
        private static string _apiUri = "https://www.17lands.com/api/card_data?expansion={0}&event_type={1}&time_period={2}";

        /// <summary>
        /// Event types that ReplaceDraftType swaps for a human-draft type while AlwaysPremier is
        /// on.
        /// </summary>
        private static readonly List<string> replaceableDraftTypes = new List<string>
        {
            "BotDraft",
            "MWM"
        };
        /// <summary>
        /// Sets whose replacement type is PickTwoDraft rather than PremierDraft.
        /// </summary>
        private static readonly List<string> pickTwoDraftSets = new List<string>
        {
            "OM1"
        };

        public static string ApiUri => _apiUri;
        const string timePeriod = "ALL_TIME";

        private static ColorCounter _draftColorCounter;
        private static string _userGroup
        {
            get
            {
                // Null for all, so no user_group parameter is sent; otherwise the enum name, for
                // example "top".
                return (Configuration.UserSkillLevel.Value == UserSkillLevelEnum.all) ? null : Configuration.UserSkillLevel.Value.ToString();
            }
        }
        public static ColorCounter DraftColorCounter
        {
            // A null field yields a fresh counter that is not stored back, so every read while the
            // field is null gets a new instance.
            get => _draftColorCounter ?? new ColorCounter();
            set => _draftColorCounter = value;
        }
        public static DraftDeckColorEnum GetDraftColorEnumWithCard(IEnumerable<CardColor> colors)
        {
            var draftColor = DraftColorCounter.GetColorEnum(colors);
            Log.Debug($"推断色组：{draftColor}");
            // Not awaited: it starts the colour-specific fetch in the background so the cache can
            // fill early, and returns the inferred colour without waiting for it.
            GetCardRatingMapAsync(OnGoingDraftType, OnGoingSetCode, draftColor);
            return draftColor;
        }
        public static void SetUserSkillLevel(UserSkillLevelEnum level)
        {
            Configuration.UserSkillLevel.Value = level;
        }
        /// <summary>
        /// 根据系列与轮抽类型利用17lands-API获取卡牌评分
        /// </summary>
        /// <param name="draftType">轮抽类型</param>
        /// <param name="setCode">系列代码</param>
        /// <param name="draftColor">轮抓颜色，缺省则查询全色数据，无牌色匹配</param>
        /// <returns>DraftInfo</returns>
        public static async Task<DraftInfo> GetCardRatingMapAsync(string draftType, string setCode, DraftDeckColorEnum draftColor = DraftDeckColorEnum.NONE)
        {
            Log.Debug($"获取卡牌评分，轮抽类型: {draftType}, 系列代码: {setCode}, 轮抓颜色: {draftColor}");
            // Replacement happens before recording, so OnGoingDraftType holds the replaced type,
            // which matches the keys used for caching.
            draftType = ReplaceDraftType(setCode, draftType);

            // 记录轮抓中的系列代码与类型
            if (string.IsNullOrEmpty(OnGoingSetCode) || string.IsNullOrEmpty(OnGoingDraftType))
            {
                // Recorded only while either value is empty, so later calls with a different set
                // or type do not overwrite them until Clear runs.
                OnGoingSetCode = setCode;
                OnGoingDraftType = draftType;
            }

            // The ongoing set and type are recorded before this check, so they are kept even when
            // ratings are off and null is returned.
            if (!Configuration.DisplayDraftRating.Value || (draftColor != DraftDeckColorEnum.NONE && !Configuration.AdvancedDraftRating.Value))
            {
                return null;
            }

            return await TryFetchCardRatingAsync(draftType, setCode, draftColor);
        }
        public static async Task<DraftInfo> TryFetchCardRatingAsync(string draftType, string setCode, DraftDeckColorEnum draftColor)
        {
            // Example: set "OM1", type "PickTwoDraft", colour WU gives "OM1_PickTwoDraft_WU"; with
            // NONE it gives "OM1_PickTwoDraft". FetchCardRatingAsync builds its key the same way.
            var draftKey = draftColor == DraftDeckColorEnum.NONE ? $"{setCode}_{draftType}" : $"{setCode}_{draftType}_{draftColor}";
            if (!_cardRatingMap.TryGetValue(draftKey, out var cardDict))
            {
                // If another call has already started this key, no second request is made and the
                // cache is read at once, which yields null while that first request is still
                // pending.
                if (_fetchingTask.ContainsKey(draftKey) == false)
                {
                    _fetchingTask[draftKey] = true;
                    Log.Debug($"开始获取卡牌评分数据，键值: {draftKey}");
                    await FetchCardRatingAsync(draftType, setCode, draftColor);
                }
                // Read again after the await; cardDict remains null if the response was
                // unsuccessful.
                _cardRatingMap.TryGetValue(draftKey, out cardDict);
            }

            return cardDict;
        }
        /// <summary>
        /// Example with AlwaysPremier on: "BotDraft" for set "OM1" becomes "PickTwoDraft", and for
        /// any other set becomes "PremierDraft"; types not in the list pass through unchanged.
        /// </summary>
        private static string ReplaceDraftType(string setCode, string draftType)
        {
            // Only the listed draft types are replaced, and only while AlwaysPremier is on.
            if (Configuration.AlwaysPremier.Value && replaceableDraftTypes.Contains(draftType))
            {
                if (pickTwoDraftSets.Contains(setCode))
                {
                    Log.Debug($"轮抽类型 {draftType} 被替换为 PickTwoDraft");
                    return "PickTwoDraft";
                }
                else
                {
                    Log.Debug($"轮抽类型 {draftType} 被替换为 PremierDraft");
                    return "PremierDraft";
                }
            }
            return draftType;
        }

        /// <summary>
        /// 获取并缓存指定轮抽系列的卡牌评分数据
        /// </summary>
        /// <param name="setCode">系列代码</param>
        /// <returns>空</returns>
        private static async Task FetchCardRatingAsync(string draftType, string setCode, DraftDeckColorEnum draftColor = DraftDeckColorEnum.NONE)
        {
            // With no filters, set "OM1" and type "PremierDraft" fill the template as
            // expansion=OM1&event_type=PremierDraft&time_period=ALL_TIME.
            var requestUri = string.Format(ApiUri, setCode, draftType, timePeriod);
            if (!string.IsNullOrEmpty(_userGroup))
            {
                requestUri += "&user_group=" + _userGroup;
            }
            if (draftColor != DraftDeckColorEnum.NONE)
            {
                // The colour group is sent by its enum name, for example colors=WU.
                requestUri = $"{requestUri}&colors={draftColor}";
            }

            Log.Debug($"开始获取卡牌评分数据，API地址: {requestUri}");

            // An exception from GetAsync is not caught in this method and propagates to the
            // awaiting caller, with the key already marked in _fetchingTask.
            HttpResponseMessage res = await _client.GetAsync(requestUri);
            if (res.IsSuccessStatusCode)
            {
                var cardInfos = ExtractCardInfoList(await res.Content.ReadAsStringAsync());
                var cardDict = new DraftInfo();

                foreach (var cardInfo in cardInfos)
                {
                    // Rows with no game count, or fewer games than the threshold, are left out:
                    // with the default of 200, a card seen in 150 games is dropped.
                    if (cardInfo.game_count != null
                        && cardInfo.game_count >= Configuration.DataAmountThreshold.Value)
                    {
                        cardDict.AddCardData(cardInfo.name, cardInfo);
                    }
                }
                // Called once every row has been added and before the object is cached.
                cardDict.Complete();

                string draftKey = draftColor == DraftDeckColorEnum.NONE ? $"{setCode}_{draftType}" : $"{setCode}_{draftType}_{draftColor}";
                // Add throws if the key already exists; the single-request guard in
                // TryFetchCardRatingAsync keeps a second fetch for the same key from reaching
                // here.
                _cardRatingMap.Add(draftKey, cardDict);
                Log.Debug($"成功获取并添加卡牌评分数据，键值: {draftKey}");
            }
            else
            {
                Log.Debug($"获取卡牌评分数据失败，状态码: {res.StatusCode}");
            }
        }


        /// <summary>
        /// Accepts either a bare JSON array or an object whose "data" member is an array. Any other
        /// shape, or a parse failure, gives an empty list, which is still cached as an empty
        /// DraftInfo.
        /// </summary>
        private static List<CardInfo> ExtractCardInfoList(string json)
        {
            try
            {
                var parsedJson = JsonConvert.DeserializeObject(json);
                switch (parsedJson)
                {
                    case JArray jArray:
                        return jArray.ToObject<List<CardInfo>>()
                               ?? new List<CardInfo>();
                    case JObject jObject when jObject["data"] is JArray dataArray:
                        return dataArray.ToObject<List<CardInfo>>()
                               ?? new List<CardInfo>();
                    default:
                        return new List<CardInfo>();
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"解析卡牌评分数据失败: {ex.Message}");
                return new List<CardInfo>();
            }
        }

        /// <summary>
        /// 按照系列与轮抽配置获取卡牌评分
        /// </summary>
        /// <param name="cardName">卡牌名称</param>
        /// <returns>卡牌评分字符串</returns>
        public static async Task<string> GetPickInfoAsync(string cardName)
        {
            if (string.IsNullOrEmpty(OnGoingSetCode) || string.IsNullOrEmpty(OnGoingDraftType))
            {
                return null;
            }

            var sb = new StringBuilder();

            sb.AppendLine($"{OnGoingSetCode} {OnGoingDraftType} 数据<size=75%>（括号中为均值）</size>");

            // No colour argument, so this reads the all-colour data for the recorded set and type.
            DraftInfo cardData = await GetCardRatingMapAsync(OnGoingDraftType, OnGoingSetCode);
            if (cardData == null)
            {
                return null;
            }
            var avgCardData = cardData.AvgData;
            cardData.GetCardData(cardName, out DraftCardData draftRatingOfCard);

            sb.AppendLine($"<size=90%>在手提升胜率%：{draftRatingOfCard.DrawnImprovementWinRate.ToText()}({avgCardData.DrawnImprovementWinRate.ToText()})"
                + $"{GetDataArrow(draftRatingOfCard.DrawnImprovementWinRate, avgCardData.DrawnImprovementWinRate)}</size>");
            sb.AppendLine($"<size=90%>上手胜率%：{draftRatingOfCard.EverDrawnWinRate.ToText()}({avgCardData.EverDrawnWinRate.ToText()})"
                + $"{GetDataArrow(draftRatingOfCard.EverDrawnWinRate, avgCardData.EverDrawnWinRate)}</size>");
            // preferBig is false here, so the up arrow shows when the card's average pick is at or
            // below the set average.
            sb.AppendLine($"<size=90%>平均抓位：{draftRatingOfCard.AvgPick.ToText()}({avgCardData.AvgPick.ToText()})"
                + $"{GetDataArrow(draftRatingOfCard.AvgPick, avgCardData.AvgPick, false)}</size>");

            return sb.ToString();
        }

        /// <summary>
        /// 以已知牌色为条件，按照系列与轮抽配置获取卡牌评分
        /// </summary>
        /// <param name="cardName">卡牌名称</param>
        /// <returns>卡牌评分字符串</returns>
        public static async Task<string> GetPickInfoByInferredColorAsync(string cardName, IReadOnlyList<CardColor> cardColors)
        {
            if (string.IsNullOrEmpty(OnGoingSetCode) || string.IsNullOrEmpty(OnGoingDraftType))
            {
                return null;
            }

            var color = GetDraftColorEnumWithCard(cardColors);
            // Returns null unless a colour group was inferred and advanced rating is enabled.
            if (color != DraftDeckColorEnum.NONE
                && Configuration.AdvancedDraftRating.Value)
            {
                var sb = new StringBuilder();

                sb.AppendLine($"主牌推断色组：{color}<size=75%>（下为色组中数据）</size>");

                DraftInfo cardData = await GetCardRatingMapAsync(OnGoingDraftType, OnGoingSetCode, color);
                if (cardData == null)
                {
                    return null;
                }
                var avgCardData = cardData.AvgData;
                cardData.GetCardData(cardName, out DraftCardData draftRatingOfCard);

                sb.AppendLine($"<size=90%>在手提升胜率%：{draftRatingOfCard.DrawnImprovementWinRate.ToText()}({avgCardData.DrawnImprovementWinRate.ToText()})"
                    + $"{GetDataArrow(draftRatingOfCard.DrawnImprovementWinRate, avgCardData.DrawnImprovementWinRate)}</size>");
                sb.AppendLine($"<size=90%>上手胜率%：{draftRatingOfCard.EverDrawnWinRate.ToText()}({avgCardData.EverDrawnWinRate.ToText()})"
                    + $"{GetDataArrow(draftRatingOfCard.EverDrawnWinRate, avgCardData.EverDrawnWinRate)}</size>");
                sb.AppendLine($"<size=90%>平均抓位：{draftRatingOfCard.AvgPick.ToText()}({avgCardData.AvgPick.ToText()})"
                    + $"{GetDataArrow(draftRatingOfCard.AvgPick, avgCardData.AvgPick, false)}</size>");

                return sb.ToString();
            }
            return null;
        }
        /// <summary>
        /// Examples: card 58.2 against an average of 55.0 with preferBig gives 3.2, so "↗"; an
        /// average pick of 3.1 against 5.0 with preferBig false gives (−1.9)×(−1) = 1.9, so "↗". A
        /// null average makes the comparison false, giving "↘"; a null card value gives an empty
        /// string.
        /// </summary>
        private static string GetDataArrow(double? cardData, double? avgData, bool preferBig = true)
        {
            double sign = preferBig ? 1 : -1;

            if (cardData != null)
            {
                return (((cardData - avgData) * sign) >= 0) ? "↗" : "↘";
            }
            return "";
        }
        /// <summary>
        /// Set by the first GetCardRatingMapAsync call of a draft and reset to null by Clear.
        /// </summary>
        public static string OnGoingSetCode { get; set; }
        public static string OnGoingDraftType { get; set; }

        /// <summary>
        /// 清除轮抽管理器数据
        /// </summary>
        public static void Clear()
        {
            Log.Debug("清除轮抽管理器数据");
            // The rating cache and the fetch markers are not cleared, so data already fetched is
            // reused in the next draft.
            OnGoingDraftType = null;
            OnGoingSetCode = null;
            // Going through the setter leaves the field null, so the getter hands out fresh
            // counters from now on.
            DraftColorCounter = null;
        }
    }
}
