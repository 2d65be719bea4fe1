/*
 * Scores a set of cards as a poker-style hand with chips and a multiplier, including a hand type
 * for a 6 and a 7 together. It also searches a hand's subsets for the strongest play. Evaluate
 * classifies the cards, keeps only the cards that count, and fills chips from the Table plus each
 * scoring card's value. Best and Ranked both enumerate every subset up to maxCards through
 * bitmasks and call Evaluate on each, so they rank subsets the same way.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jam.Cards
{
    /// <summary>
    /// The declaration order matters: Table is indexed by each value's int.
    /// </summary>
    public enum HandType { HighCard, Pair, TwoPair, SixSeven, ThreeOfAKind, Straight, Flush, FullHouse, FourOfAKind, StraightFlush, RoyalFlush }

    /// <summary>
    /// Score multiplies the summed chips by mult. A pair of kings has 10 base chips and 10 + 10
    /// card chips, so the score is 30 * 2 = 60.
    /// </summary>
    public struct HandResult
    {
        public HandType type;
        public List<Card> scoring;  // which of them actually count toward it
        public int baseChips;
        public int cardChips;
        public int mult;

        public int Chips => baseChips + cardChips;
        public int Score => Chips * mult;
        public string Name => PokerHands.Name(type);
    }

    public static class PokerHands
    {
        // Базовые chips и mult каждой комбинации.
        static readonly (int chips, int mult)[] Table =
        {
            (5,1),   // HighCard
            (10,2),  // Pair
            (20,2),  // TwoPair
            (25,3),  // SixSeven
            (30,3),  // ThreeOfAKind
            (30,4),  // Straight
            (35,4),  // Flush
            (40,4),  // FullHouse
            (60,7),  // FourOfAKind
            (100,8), // StraightFlush
            (130,10) // RoyalFlush
        };

        /// <summary>
        /// Returns the same pair that Evaluate writes into a result for that type.
        /// </summary>
        public static (int chips, int mult) Base(HandType t) => Table[(int)t];

        public static string Name(HandType t) => t switch
        {
            HandType.HighCard => "Старшая карта",
            HandType.Pair => "Пара",
            HandType.TwoPair => "Две пары",
            HandType.SixSeven => "67",
            HandType.ThreeOfAKind => "Тройка",
            HandType.Straight => "Стрит",
            HandType.Flush => "Флеш",
            HandType.FullHouse => "Фулл-хаус",
            HandType.FourOfAKind => "Каре",
            HandType.RoyalFlush => "Флеш-рояль",
            _ => "Стрит-флеш"
        };

        // Chips каждой карты: 2-10 → номинал, J/Q/K → 10, туз → 11.
        public static int CardChips(Card c) => c.rank < 14 ? (c.rank < 11 ? c.rank : 10) : 11;

        public static HandResult Evaluate(IReadOnlyList<Card> cards)
        {
            var r = new HandResult { scoring = new List<Card>() };
            // Null or empty input returns type HighCard with no scoring cards and every number at
            // zero, so its Score is 0.
            if (cards == null || cards.Count == 0) return r;

            // группы по рангу: пара/тройка/каре
            var groups = cards.GroupBy(c => c.rank).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToList();
            // Flush and straight need exactly five cards. groups is ordered by size and then rank,
            // so groups[0] is the largest set and, between two pairs, the higher one.
            bool flush = cards.Count == 5 && cards.All(c => c.suit == cards[0].suit);
            bool straight = cards.Count == 5 && IsStraight(cards);
            // Since straight requires five distinct ranks, a lowest rank of 10 leaves only 10 J Q
            // K A.
            bool royal = straight && flush && (cards.Min(c => c.rank) == 10); // 10 J Q K A одной масти
            // The first 6 and the first 7 found become the scoring cards if the hand ends up as
            // SixSeven.
            var six = cards.FirstOrDefault(c => c.rank == 6);
            var seven = cards.FirstOrDefault(c => c.rank == 7);
            bool sixSeven = cards.Any(c => c.rank == 6) && cards.Any(c => c.rank == 7);

            // Checks run from strongest to weakest, and the first match wins. SixSeven sits above
            // TwoPair and Pair: 6 6 7 gives SixSeven with one 6 and the 7, scoring (25 + 13) * 3 =
            // 114 instead of the pair's (10 + 12) * 2 = 44.
            if (royal) { r.type = HandType.RoyalFlush; r.scoring.AddRange(cards); }
            else if (straight && flush) { r.type = HandType.StraightFlush; r.scoring.AddRange(cards); }
            else if (groups[0].Count() == 4) { r.type = HandType.FourOfAKind; r.scoring.AddRange(groups[0]); }
            else if (groups[0].Count() == 3 && groups.Count > 1 && groups[1].Count() >= 2) { r.type = HandType.FullHouse; r.scoring.AddRange(cards); }
            else if (flush) { r.type = HandType.Flush; r.scoring.AddRange(cards); }
            else if (straight) { r.type = HandType.Straight; r.scoring.AddRange(cards); }
            else if (groups[0].Count() == 3) { r.type = HandType.ThreeOfAKind; r.scoring.AddRange(groups[0]); }
            else if (sixSeven) { r.type = HandType.SixSeven; r.scoring.Add(six); r.scoring.Add(seven); }
            else if (groups[0].Count() == 2 && groups.Count > 1 && groups[1].Count() == 2) { r.type = HandType.TwoPair; r.scoring.AddRange(groups[0]); r.scoring.AddRange(groups[1]); }
            else if (groups[0].Count() == 2) { r.type = HandType.Pair; r.scoring.AddRange(groups[0]); }
            else { r.type = HandType.HighCard; r.scoring.Add(cards.OrderByDescending(c => c.rank).First()); }

            (r.baseChips, r.mult) = Table[(int)r.type];
            // Only scoring cards add chips; the remaining cards in the set add nothing.
            r.cardChips = r.scoring.Sum(CardChips);
            return r;
        }

        static bool IsStraight(IReadOnlyList<Card> cards)
        {
            // This is only called with five cards, so ranks[4] exists. Five distinct ranks
            // spanning exactly 4 form a run.
            var ranks = cards.Select(c => c.rank).OrderBy(x => x).ToList();
            if (ranks.Distinct().Count() != 5) return false;
            if (ranks[4] - ranks[0] == 4) return true;
            // туз как единица: A 2 3 4 5
            return ranks.SequenceEqual(new[] { 2, 3, 4, 5, 14 });
        }

        // Проба: максимум 5 карт из набора, чтобы найти сильнейшую комбинацию.
        public static (List<Card> cards, HandResult result) Best(IReadOnlyList<Card> hand, int maxCards = 5)
        {
            List<Card> best = null;
            HandResult bestR = default;
            int n = hand.Count;
            // Each mask picks the cards whose bit is set. n cards give 2^n - 1 non-empty subsets,
            // which is 255 for eight cards.
            for (int mask = 1; mask < (1 << n); mask++)
            {
                int bits = CountBits(mask);
                if (bits > maxCards) continue;
                var chosen = new List<Card>(bits);
                for (int i = 0; i < n; i++) if ((mask & (1 << i)) != 0) chosen.Add(hand[i]);
                var r = Evaluate(chosen);
                // A higher score wins, and an equal score wins only with fewer cards. A full tie
                // keeps the earlier mask. An empty hand never enters the loop and returns a null
                // list.
                if (best == null
                    || r.Score > bestR.Score
                    || (r.Score == bestR.Score && chosen.Count < best.Count)) { best = chosen; bestR = r; }
            }
            return (best, bestR);
        }

        // Возвращает все подмножества до maxCards карт, упорядоченные так же,
        // как выбор лучшей руки в игровом предпросмотре.
        public static List<(List<Card> cards, HandResult result)> Ranked(IReadOnlyList<Card> hand, int maxCards = 5)
        {
            var ranked = new List<(List<Card> cards, HandResult result)>();
            int n = hand.Count, mask = 1;
            for (; mask < (1 << n); mask++)
            {
                if (CountBits(mask) > maxCards) continue;
                var chosen = new List<Card>(CountBits(mask));
                for (int i = 0; i < n; i++) if ((mask & (1 << i)) != 0) chosen.Add(hand[i]);
                ranked.Add((chosen, Evaluate(chosen)));
            }
            // LINQ ordering is stable, so equal score and size keep mask order, and the first
            // entry is the subset Best would return.
            return ranked.OrderByDescending(x => x.result.Score).ThenBy(x => x.cards.Count).ToList();
        }
        /// <summary>
        /// Counts set bits by shifting; for example, 13 (binary 1101) gives 3.
        /// </summary>
        static int CountBits(int v) { int c = 0; for (; v != 0; v >>= 1) c += v & 1; return c; }

        // Справочник: типы и примеры
        public static readonly (HandType type, string example)[] Reference =
        {
            (HandType.RoyalFlush, "10 J Q K A одной масти"),
            (HandType.StraightFlush, "5 карт подряд одной масти"),
            (HandType.FourOfAKind, "9 9 9 9"),
            (HandType.FullHouse, "J J J + 4 4"),
            (HandType.Flush, "5 карт одной масти"),
            (HandType.Straight, "5 карт подряд: 5 6 7 8 9"),
            (HandType.ThreeOfAKind, "Q Q Q"),
            (HandType.SixSeven, "6 и 7 (любой масти)"),
            (HandType.TwoPair, "7 7 + K K"),
            (HandType.Pair, "8 8"),
            (HandType.HighCard, "одна старшая карта")
        };
    }
}
