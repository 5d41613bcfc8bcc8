/*
 * Collects per-card statistics keyed by card name, plus the average of each statistic over all
 * cards. Cards are added with AddCardData. Complete must run afterwards, since it computes AvgData
 * once from the map as it stands. GetCardData looks a card up, first by exact name and then by
 * diacritic-free name.
 */
using System.Collections.Generic;
using System.Linq;

namespace MtgaMod.Model
{
    public class DraftInfo
    {
        public DraftCardData AvgData { get; set; }

        public Dictionary<string, DraftCardData> CardDataMap { get; }

        public DraftInfo()
        {
            this.AvgData = new DraftCardData();
            this.CardDataMap = new Dictionary<string, DraftCardData>();
        }

        public void AddCardData(string cardName, CardInfo cardInfo)
        {
            // Win rates are multiplied by 100, so a fraction such as 0.553 is stored as 55.3; a
            // null rate stays null.
            var data = new DraftCardData
            {
                DrawnImprovementWinRate = cardInfo.drawn_improvement_win_rate * 100,
                AvgPick = cardInfo.avg_pick,
                EverDrawnWinRate = cardInfo.ever_drawn_win_rate * 100,
            };
            // Dictionary.Add throws on a duplicate key, so each card name can be added only once.
            CardDataMap.Add(cardName, data);
        }

        public void Complete()
        {
            // Each average skips cards lacking that value. It is null when no card has the value,
            // rather than an average over an empty set.
            this.AvgData = new DraftCardData
            {
                DrawnImprovementWinRate = this.CardDataMap.Values.Any(value=>value.DrawnImprovementWinRate.HasValue) ? this.CardDataMap.Values.Where(value=>value.DrawnImprovementWinRate.HasValue).Average(value => value.DrawnImprovementWinRate) : null,
                AvgPick = this.CardDataMap.Values.Any(value => value.AvgPick.HasValue) ? this.CardDataMap.Values.Where(value => value.AvgPick.HasValue).Average(value => value.AvgPick) : null,
                EverDrawnWinRate = this.CardDataMap.Values.Any(value => value.EverDrawnWinRate.HasValue) ? this.CardDataMap.Values.Where(value => value.EverDrawnWinRate.HasValue).Average(value => value.EverDrawnWinRate) : null,
            };
        }

        /// <summary>
        /// Always sets data and never to null: an unknown or ambiguous name yields an empty
        /// DraftCardData whose values are all null.
        /// </summary>
        public void GetCardData(string cardName, out DraftCardData data)
        {
            if (CardDataMap.TryGetValue(cardName, out data))
            {
                return;
            }

            string normalizedName = CardNameNormalizer.RemoveDiacritics(cardName);
            DraftCardData normalizedData = null;
            bool foundNormalized = false;

            // Scans every key and normalizes each one, so a miss costs time proportional to the
            // map size.
            foreach (var pair in CardDataMap)
            {
                if (!string.Equals(
                        CardNameNormalizer.RemoveDiacritics(pair.Key),
                        normalizedName,
                        System.StringComparison.Ordinal))
                {
                    continue;
                }

                // A second key with the same normalized name makes the match ambiguous, so empty
                // data is returned instead of picking one.
                if (foundNormalized)
                {
                    data = new DraftCardData();
                    return;
                }

                normalizedData = pair.Value;
                foundNormalized = true;
            }

            data = foundNormalized ? normalizedData : new DraftCardData();
        }
    }
}
