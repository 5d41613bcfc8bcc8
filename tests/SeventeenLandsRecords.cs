using System.Collections.Generic;
using System.Linq;
using SeventeenLands;

namespace MtgaMod.Tests
{
    /// <summary>
    /// The records the 17lands replacement computes from: for sets TST and HOV, Ember Bolt drawn
    /// wins 80% and improves 40 points, Tide Caller drawn wins 30% and loses 20 points (average 10),
    /// Grave Whisper has 5 games; picks give Ember Bolt 1.5 and Tide Caller 6.0.
    /// </summary>
    public static class SeventeenLandsRecords
    {
        public static IEnumerable<GameRecord> Games()
        {
            return new[] { "TST", "HOV" }.SelectMany(set => Games(set, "Ember Bolt", 8, 2, 4, 6)
                .Concat(Games(set, "Tide Caller", 3, 7, 5, 5)).Concat(Games(set, "Grave Whisper", 2, 1, 1, 1)));
        }

        public static IEnumerable<PickRecord> Picks()
        {
            return new[] { "TST", "HOV" }.SelectMany(set => new[] { ("Ember Bolt", 1), ("Ember Bolt", 2), ("Tide Caller", 5), ("Tide Caller", 7) }
                .Select(pick => new PickRecord { Expansion = set, EventType = "PremierDraft", Colors = "WU", UserGroup = "middle", CardName = pick.Item1, PickNumber = pick.Item2 }));
        }

        private static IEnumerable<GameRecord> Games(string set, string card, int drawnWins, int drawnLosses, int otherWins, int otherLosses)
        {
            var drawn = drawnWins + drawnLosses;
            return Enumerable.Range(0, drawn + otherWins + otherLosses).Select(i => new GameRecord
            {
                Expansion = set, EventType = "PremierDraft", Colors = "WU", UserGroup = "middle",
                Deck = { card },
                Drawn = i < drawn ? new List<string> { card } : new List<string>(),
                Won = i < drawnWins || (i >= drawn && i < drawn + otherWins)
            });
        }
    }
}
