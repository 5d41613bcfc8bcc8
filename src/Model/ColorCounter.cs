/*
 * Tallies how many cards of each of the five colors a deck holds and turns those tallies into a
 * DraftDeckColorEnum bit set. DraftRatingPatch fills one from the main deck on each deck view
 * update, weighting each card by its quantity, and stores it in DraftRatingManager. GetColorEnum
 * can fold in one extra card's colors before choosing, without changing the stored tallies.
 */
using System.Collections.Generic;
using MtgaMod.Helper;
using Wotc.Mtgo.Gre.External.Messaging;

namespace MtgaMod.Model
{
    class ColorCounter
    {
        public int White { get; set; }
        public int Blue { get; set; }
        public int Black { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }

        /// <summary>
        /// Adds quantity to the counter of each listed color, so a multicolored card raises several
        /// counters; colors other than the five are ignored. Example: a white-blue card with
        /// quantity 2 adds 2 to White and 2 to Blue.
        /// </summary>
        public void Add(IEnumerable<CardColor> colors, int quantity = 1)
        {
            foreach (var color in colors)
            {
                switch (color)
                {
                    case CardColor.White:
                        this.White += quantity;
                        break;
                    case CardColor.Blue:
                        this.Blue += quantity;
                        break;
                    case CardColor.Black:
                        this.Black += quantity;
                        break;
                    case CardColor.Red:
                        this.Red += quantity;
                        break;
                    case CardColor.Green:
                        this.Green += quantity;
                        break;
                }
            }
        }

        /// <summary>
        /// Uses a threshold: a color whose combined count is above 3 is a main color, and if at
        /// least two colors qualify only those are returned. Otherwise every color with a count
        /// above zero is returned. Example: W5 U4 R1 gives W|U; W5 R1 gives W|R; all zeros gives 0.
        /// </summary>
        public DraftDeckColorEnum GetColorEnum(IEnumerable<CardColor> cardColors = null)
        {
            byte result = 0;
            int count = 0;
            // The extra colors go into a separate counter so this instance's tallies stay
            // unchanged.
            var tmpColorCounts = new ColorCounter();
            if (cardColors != null)
            {
                tmpColorCounts.Add(cardColors);
            }

            Log.Debug($"主牌色组统计: {this}，目标卡牌色组: {tmpColorCounts}");
            if (this.White+tmpColorCounts.White > 3)
            {
                result |= (byte)DraftDeckColorEnum.W;
                count++;
            }
            if (this.Blue + tmpColorCounts.Blue > 3)
            {
                result |= (byte)DraftDeckColorEnum.U;
                count++;
            }
            if (this.Black + tmpColorCounts.Black > 3)
            {
                result |= (byte)DraftDeckColorEnum.B;
                count++;
            }
            if (this.Red + tmpColorCounts.Red > 3)
            {
                result |= (byte)DraftDeckColorEnum.R;
                count++;
            }
            if (this.Green + tmpColorCounts.Green > 3)
            {
                result |= (byte)DraftDeckColorEnum.G;
                count++;
            }

            if (count >= 2)
            {
                return (DraftDeckColorEnum)result;
            }
            // With fewer than two main colors, the bits start over from zero and include every
            // color with any count, which also covers a lone main color.
            result = 0;
            if (this.White + tmpColorCounts.White > 0)
            {
                result |= (byte)DraftDeckColorEnum.W;
            }
            if (this.Blue + tmpColorCounts.Blue > 0)
            {
                result |= (byte)DraftDeckColorEnum.U;
            }
            if (this.Black + tmpColorCounts.Black > 0)
            {
                result |= (byte)DraftDeckColorEnum.B;
            }
            if (this.Red + tmpColorCounts.Red > 0)
            {
                result |= (byte)DraftDeckColorEnum.R;
            }
            if (this.Green + tmpColorCounts.Green > 0)
            {
                result |= (byte)DraftDeckColorEnum.G;
            }
            return (DraftDeckColorEnum)result;
        }

        public override string ToString()
        {
            // Prints the colors in W, B, U, R, G order, which differs from the field order.
            return $"W:{White} B:{Black} U:{Blue} R:{Red} G:{Green}";
        }
    }
}
