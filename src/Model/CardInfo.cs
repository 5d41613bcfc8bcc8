/*
 * Serializable record of per-card draft statistics with fields named in snake_case. Every numeric
 * field is nullable, so a missing statistic stays null rather than becoming zero.
 * DraftInfo.AddCardData reads only three of them: drawn-improvement win rate, ever-drawn win rate
 * and average pick.
 */
using System;

namespace MtgaMod.Model
{
    [Serializable]
    public class CardInfo
    {
        public double? avg_pick;
        public double? avg_seen;
        public string color;
        public int? drawn_game_count;
        public double? drawn_improvement_win_rate;
        public double? drawn_win_rate;
        public int? ever_drawn_game_count;
        public double? ever_drawn_win_rate;
        public int? game_count;
        public string name;
        public int? never_drawn_game_count;
        public double? never_drawn_win_rate;
        public int? opening_hand_game_count;
        public double? opening_hand_win_rate;
        public int? pick_count;
        public double? play_rate;
        public int? pool_count;
        public int? seen_count;
        public double? win_rate;
    }
}
