/*
 * Serializable pair that attaches a free-text memo to a card name.
 */
using System;

namespace MtgaMod.Model
{
    [Serializable]
    public class CardMemo
    {
        public string name;

        public string memo;
    }
}
