/*
 * Holds the name normalizer used for fuzzy card lookup, together with the three statistics kept
 * per card. DraftInfo.GetCardData uses RemoveDiacritics when no key matches the exact name.
 */
using System;

namespace MtgaMod.Model
{
    internal static class CardNameNormalizer
    {
        public static string RemoveDiacritics(string cardName)
        {
            if (string.IsNullOrEmpty(cardName))
            {
                return cardName;
            }

            // Form D splits accented letters into a base letter plus combining marks, so dropping
            // the marks leaves the base letter; é becomes e.
            string normalizedString = cardName.Normalize(System.Text.NormalizationForm.FormD);
            var stringBuilder = new System.Text.StringBuilder(normalizedString.Length);

            foreach (char character in normalizedString)
            {
                System.Globalization.UnicodeCategory unicodeCategory =
                    System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character);
                if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark &&
                    unicodeCategory != System.Globalization.UnicodeCategory.SpacingCombiningMark &&
                    unicodeCategory != System.Globalization.UnicodeCategory.EnclosingMark)
                {
                    stringBuilder.Append(character);
                }
            }

            // Recomposes any remaining sequences into Form C so the result compares equal to other
            // names normalized the same way.
            return stringBuilder.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }
    }

    /// <summary>
    /// Percent-scaled win rates and average pick for one card, or averages over a whole set; null
    /// means no data.
    /// </summary>
    public class DraftCardData
    {
        public double? DrawnImprovementWinRate { get; set; }
        public double? AvgPick { get; set; }
        public double? EverDrawnWinRate { get; set; }
    }
}
