using System.Collections.Generic;

namespace Jam.Cards
{
    public enum HandType
    {
        HighCard, Pair, TwoPair, Trips, Straight, Flush, FullHouse, Quads, StraightFlush,
    }

    public struct HandResult
    {
        public HandType type;
        public List<Card> scoring;  // which of them actually count toward it
        public int baseChips;
        public int cardChips;
        public int mult;

        public int Chips => baseChips + cardChips;
        /// <summary>
        /// Example: (10 + 20) chips × mult 3 = 90.
        /// </summary>
        public int Score => Chips * mult;
        public string Name => PokerHands.Name(type);
    }
}
