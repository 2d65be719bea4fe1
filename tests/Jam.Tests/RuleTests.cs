/*
 * Checks the card and run rules directly, with no scene. Hand.Of builds cards from short tokens,
 * and Hand.Keys turns a card list into sorted hash codes, so two lists compare equal whatever
 * order Evaluate, Best or the deck returns them in. The poker tests pin the type, scoring cards
 * and chips for each hand, and the order of Ranked. The deck tests pin seeded dealing and how Draw
 * and TryDraw treat discards. Run keeps static state, so each run test calls Run.NewRun with a
 * seeded Random before reading candles. Item tests feed a hand-built PlayContext to Items.Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using Jam.Shop;
using Xunit;

namespace Jam.Tests
{
    /// <summary>"Kc Ts 4m": rank 2-9, T, J, Q, K, A; suit c Candle, s Spark, d Smoke (дым), m Moth.</summary>
    static class Hand
    {
        /// <summary>
        /// The rank is the token's first character's index in "23456789TJQKA" plus 2, so 'T' gives
        /// 8 + 2 = 10 and 'A' gives 14. The suit letter's index in "csdm" is cast to Suit, and an
        /// unknown suit letter throws with the token. Empty and blank strings give an empty list
        /// because empty entries are dropped.
        /// </summary>
        public static List<Card> Of(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => new Card("csdm".IndexOf(t[1]) switch { -1 => throw new ArgumentException(t), var i => (Suit)i },
                "23456789TJQKA".IndexOf(t[0]) + 2)).ToList();

        /// <summary>
        /// Sorting the hash codes makes the comparison ignore order, so a scoring set like "9c 9s
        /// 4m 4c" matches however Evaluate lists it.
        /// </summary>
        public static IEnumerable<int> Keys(IEnumerable<Card> cards) => cards.Select(c => c.GetHashCode()).OrderBy(k => k);
    }

    /// <summary>
    /// Card chips in the cases below add up to a face card worth 10 and an ace worth 11. For
    /// example, Tm Jm Qm Km Am gives 10 + 10 + 10 + 10 + 11 = 51, and the wheel A 2 3 4 5 gives 11
    /// + 2 + 3 + 4 + 5 = 25, so the low straight still counts its ace as 11.
    /// </summary>
    public class PokerHandsTests
    {
        /// <summary>
        /// Only the scoring cards add chips: the kicker Ad in two pair and 4m beside the pair are
        /// left out. In "2c 9s Kd" only the highest card scores. An empty hand is HighCard with no
        /// scoring cards and every value zero.
        /// </summary>
        [Theory]
        [InlineData("", HandType.HighCard, "", 0, 0, 0)]
        [InlineData("2c 9s Kd", HandType.HighCard, "Kd", 5, 10, 1)]
        [InlineData("Kc Ks 4m", HandType.Pair, "Kc Ks", 10, 20, 2)]
        [InlineData("9c 9s 4m 4c Ad", HandType.TwoPair, "9c 9s 4m 4c", 20, 26, 2)]
        [InlineData("6c 7s", HandType.SixSeven, "6c 7s", 25, 13, 3)]
        [InlineData("6c 6s 6d 7m", HandType.ThreeOfAKind, "6c 6s 6d", 30, 18, 3)]
        [InlineData("5c 6s 7d 8m 9c", HandType.Straight, "5c 6s 7d 8m 9c", 30, 35, 4)]
        [InlineData("Ac 2s 3d 4m 5c", HandType.Straight, "Ac 2s 3d 4m 5c", 30, 25, 4)]
        [InlineData("2c 5c 9c Jc Kc", HandType.Flush, "2c 5c 9c Jc Kc", 35, 36, 4)]
        [InlineData("Jc Js Jd 4m 4c", HandType.FullHouse, "Jc Js Jd 4m 4c", 40, 38, 4)]
        [InlineData("9c 9s 9d 9m 2c", HandType.FourOfAKind, "9c 9s 9d 9m", 60, 36, 7)]
        [InlineData("Ac 2c 3c 4c 5c", HandType.StraightFlush, "Ac 2c 3c 4c 5c", 100, 25, 8)]
        [InlineData("Tm Jm Qm Km Am", HandType.RoyalFlush, "Tm Jm Qm Km Am", 130, 51, 10)]
        public void Evaluate_GivesTypeScoringCardsAndChips(string cards, HandType type, string scoring, int baseChips, int cardChips, int mult)
        {
            var r = PokerHands.Evaluate(Hand.Of(cards));
            Assert.Equal(type, r.type);
            // Compared as order-free sets, since the order of r.scoring is not part of the
            // contract.
            Assert.Equal(Hand.Keys(Hand.Of(scoring)), Hand.Keys(r.scoring));
            Assert.Equal((baseChips, cardChips, mult), (r.baseChips, r.cardChips, r.mult));
        }

        // K K scores (10+20)*2 = 60; 6 7 scores (25+13)*3 = 114, and so does K K 6 7, whose pair does not score.
        static readonly List<Card> Six = Hand.Of("Kc Ks 4m 6d 7s 2c");

        [Fact]
        public void Best_PicksStrongestSubset_FewerCardsOnTie()
        {
            // K K 6 7 also scores 114 with four cards, so picking "6d 7s" shows that Best breaks a
            // score tie toward the smaller set.
            var (cards, r) = PokerHands.Best(Six);
            Assert.Equal(HandType.SixSeven, r.type);
            Assert.Equal(114, r.Score);
            Assert.Equal(Hand.Keys(Hand.Of("6d 7s")), Hand.Keys(cards));
        }

        [Fact]
        public void Ranked_SortsByScoreThenSize_AndStartsWithBest()
        {
            // The six-card subset is left out, so without a size argument Ranked looks at subsets
            // of at most five cards.
            var ranked = PokerHands.Ranked(Six);
            Assert.Equal(62, ranked.Count); // 2^6 - 1 subsets, minus the one of six cards
            Assert.Equal(Hand.Keys(PokerHands.Best(Six).cards), Hand.Keys(ranked[0].cards));
            for (int i = 1; i < ranked.Count; i++)
            {
                // Each neighbouring pair must have a falling score, or an equal score with no more
                // cards in the earlier entry.
                var (a, b) = (ranked[i - 1], ranked[i]);
                Assert.True(a.result.Score > b.result.Score
                    || (a.result.Score == b.result.Score && a.cards.Count <= b.cards.Count), $"out of order at {i}");
            }
        }
    }

    public class DeckTests
    {
        /// <summary>
        /// Draws a whole deck's worth. Draw on a deck with an empty pile and no discards is not
        /// tested here.
        /// </summary>
        static List<Card> DrawAll(Deck d) => Enumerable.Range(0, 52).Select(_ => d.Draw()).ToList();

        [Fact]
        public void SameSeed_DealsSameOrderOfAll52()
        {
            var a = DrawAll(new Deck(42));
            Assert.Equal(a, DrawAll(new Deck(42)));
            Assert.NotEqual(a, DrawAll(new Deck(43)));
            // Besides matching order for seed 42 and differing for 43, every one of the 52 cards
            // must be different.
            Assert.Equal(52, a.Distinct().Count());
        }

        [Fact]
        public void TryDraw_StopsWhenPileEmpty_IgnoringDiscards()
        {
            var d = new Deck(1);
            for (int i = 0; i < 52; i++) Assert.True(d.TryDraw(out _));
            // TryDraw must fail on the empty pile even with a card waiting in the discards, and it
            // hands back default in its out value.
            d.Discard(new Card(Suit.Spark, 5));
            Assert.False(d.TryDraw(out var c));
            Assert.Equal(default, c);
        }

        [Fact]
        public void Draw_ReshufflesDiscardsWhenPileEmpty()
        {
            var d = new Deck(7);
            var all = DrawAll(d);
            foreach (var c in all.Take(3)) d.Discard(c);
            // Draw on the empty pile takes the three discards back in. They come out in some
            // order, so they are compared as sets. Count 0 afterwards shows the pile held just
            // those three.
            var again = Enumerable.Range(0, 3).Select(_ => d.Draw()).ToList();
            Assert.Equal(Hand.Keys(all.Take(3)), Hand.Keys(again));
            Assert.Equal(0, d.Count);
        }
    }

    public class RunTests
    {
        /// <summary>
        /// Rules that must never turn up on the first night's boss, candle 2.
        /// </summary>
        static readonly BossRule[] LateBosses = { BossRule.OneHandLess, BossRule.FewerPlays, BossRule.ItemsAsleep, BossRule.MultHalved };

        [Theory]
        [InlineData(0, 300)]
        [InlineData(1, 450)]
        [InlineData(2, 600)]
        [InlineData(14, 5600)]
        public void Get_Target(int candle, int target)
        {
            // Targets must not depend on the seed; with seed 1 they rise 300, 450, 600 over the
            // first three candles and reach 5600 at candle 14.
            Run.NewRun(new Random(1));
            Assert.Equal(target, Run.Get(candle).target);
        }

        [Fact]
        public void Bosses_OnlyThirdCandle_DistinctPerNight_NoneBeforeMinNight()
        {
            // Across 300 seeds, a candle is a boss exactly when its index mod 3 is 2, so the third
            // candle of each night is the boss. Every candle must also carry a name.
            for (int seed = 0; seed < 300; seed++)
            {
                Run.NewRun(new Random(seed));
                for (int i = 0; i < Run.Count; i++)
                {
                    var b = Run.Get(i);
                    Assert.Equal(i % 3 == 2, b.IsBoss);
                    Assert.False(string.IsNullOrEmpty(b.name), $"seed {seed} candle {i} has no name");
                }
                Assert.DoesNotContain(Run.Get(2).rule, LateBosses);
                // The boss rules of all nights, read at indices 2, 5, 8 and so on, must all
                // differ, so the distinct count equals Run.Nights.
                Assert.Equal(Run.Nights, Enumerable.Range(0, Run.Nights).Select(n => Run.Get(n * 3 + 2).rule).Distinct().Count());
            }
        }

        [Fact]
        public void SuitBoss_NameFollowsSuit()
        {
            var expected = new Dictionary<Suit, string>
            {
                [Suit.Candle] = "Тень-гасильщица", [Suit.Spark] = "Сырая тень",
                [Suit.Smoke] = "Тень без дыма", [Suit.Moth] = "Мотылиная тень",
            };
            var seen = new HashSet<Suit>();
            // For each boss that silences a suit, the name must match that suit. Across 500 seeds,
            // all four suits must turn up at least once, so the mapping is checked for every suit.
            for (int seed = 0; seed < 500; seed++)
            {
                Run.NewRun(new Random(seed));
                for (int n = 0; n < Run.Nights; n++)
                {
                    var b = Run.Get(n * 3 + 2);
                    if (b.rule != BossRule.SuitSilenced) continue;
                    Assert.Equal(expected[b.silencedSuit], b.name);
                    seen.Add(b.silencedSuit);
                }
            }
            Assert.Equal(4, seen.Count);
        }

        [Fact]
        public void RuleTexts_NonEmptyExceptNone()
        {
            // Walks every BossRule value: both texts are empty for None and only for None.
            foreach (BossRule rule in Enum.GetValues(typeof(BossRule)))
            {
                var b = new Blind { rule = rule, silencedSuit = Suit.Moth };
                Assert.True(string.IsNullOrEmpty(b.ShortRule) == (rule == BossRule.None), $"ShortRule of {rule}");
                Assert.True(string.IsNullOrEmpty(b.RuleText) == (rule == BossRule.None), $"RuleText of {rule}");
            }
            // The short rule must name the silenced suit, here Moth.
            Assert.Contains("Мотылёк", new Blind { rule = BossRule.SuitSilenced, silencedSuit = Suit.Moth }.ShortRule);
        }
    }

    /// <summary>
    /// Each row names an item, a hand and a value n, then the effect that must come out. Paired
    /// rows set the condition on and off, for example MantelClock at n 39 against 40, AlarmClock at
    /// 0 against 1, and Nerdosaur with played ranks 2 + 13 = 15 against 13 + 3 = 16.
    /// </summary>
    public class ItemsTests
    {
        /// <summary>cards is "scoring|rest of played"; n fills waxAfterPay, playIndex,
        /// discardsSinceLastPlay and ownedCount alike.</summary>
        [Theory]
        [InlineData(ItemId.PocketWatch, HandType.Pair, "Kc Ks", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Lighter, HandType.HighCard, "Ks|4m", 0, 0, 4, 1f, 0, 0)]
        [InlineData(ItemId.Lighter, HandType.HighCard, "Kc|4s", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Cigarettes, HandType.HighCard, "Kc", 0, 20, 0, 1f, 0, 0)]
        [InlineData(ItemId.Jug, HandType.Pair, "Kc Ks", 0, 0, 3, 1f, 0, 0)]
        [InlineData(ItemId.Jug, HandType.TwoPair, "Kc Ks 4c 4s", 0, 0, 3, 1f, 0, 0)]
        [InlineData(ItemId.Jug, HandType.SixSeven, "6c 7s", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.MantelClock, HandType.Pair, "Kc Ks", 39, 0, 0, 2f, 0, 0)]
        [InlineData(ItemId.MantelClock, HandType.Pair, "Kc Ks", 40, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.GasMask, HandType.HighCard, "Kd 4d Ac|5d", 0, 20, 0, 1f, 0, 0)]
        [InlineData(ItemId.Wine, HandType.HighCard, "Km 4m 5c|6m", 0, 0, 4, 1f, 0, 0)]
        [InlineData(ItemId.Candleholder, HandType.HighCard, "Kc", 0, 0, 0, 1f, 6, 0)]
        [InlineData(ItemId.OilLamp, HandType.HighCard, "Kc 4c 5c 6m|7c", 0, 0, 9, 1f, 0, 0)]
        [InlineData(ItemId.Magnifier, HandType.HighCard, "Kc", 0, 0, 0, 4f, 0, 0)]
        [InlineData(ItemId.Magnifier, HandType.Pair, "Kc Ks", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Chess, HandType.HighCard, "Kc", 3, 0, 3, 1f, 0, 0)]
        [InlineData(ItemId.Goblets, HandType.ThreeOfAKind, "Kc Ks Kd", 0, 0, 5, 1f, 0, 0)]
        [InlineData(ItemId.Goblets, HandType.FullHouse, "Kc Ks Kd 4c 4s", 0, 0, 5, 1f, 0, 0)]
        [InlineData(ItemId.Goblets, HandType.TwoPair, "Kc Ks 4c 4s", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.AlarmClock, HandType.Pair, "Kc Ks", 0, 0, 0, 2f, 0, 0)]
        [InlineData(ItemId.AlarmClock, HandType.Pair, "Kc Ks", 1, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Spectacles, HandType.HighCard, "Jc Qs Kd Am|Kc", 0, 30, 0, 1f, 0, 0)]
        [InlineData(ItemId.Duck, HandType.HighCard, "Kc", 2, 0, 4, 1f, 0, 0)]
        [InlineData(ItemId.Elephant, HandType.Flush, "2c 5c 9c Jc Kc", 0, 40, 0, 1f, 0, 0)]
        [InlineData(ItemId.Elephant, HandType.Straight, "5c 6s 7d 8m 9c", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Binoculars, HandType.Straight, "5c 6s 7d 8m 9c", 0, 0, 4, 1f, 0, 0)]
        [InlineData(ItemId.Binoculars, HandType.Flush, "2c 5c 9c Jc Kc", 0, 0, 0, 1f, 0, 0)]
        [InlineData(ItemId.Nerdosaur, HandType.HighCard, "2c|Ks", 0, 0, 0, 4f, 0, 0)]   // played 15: odd
        [InlineData(ItemId.Nerdosaur, HandType.HighCard, "Kc|3s", 0, 0, 0, 1f, 0, 100)] // played 16: even
        public void Apply_GivesEffectOnlyWhenConditionHolds(ItemId id, HandType type, string cards, int n,
            int chips, int mult, float mulMult, int wax, int score)
        {
            var parts = cards.Split('|');
            // Cards before '|' score; those after are only appended to played, so items that look
            // at unscored cards can be tested.
            var scoring = Hand.Of(parts[0]);
            var ctx = new PlayContext
            {
                type = type, scoring = scoring, played = scoring.Concat(Hand.Of(parts.Length > 1 ? parts[1] : "")).ToList(),
                waxAfterPay = n, playIndex = n, discardsSinceLastPlay = n, ownedCount = n,
            };
            // Set after played is built, because cardsPlayed must equal its final count.
            ctx.cardsPlayed = ctx.played.Count;
            var e = Items.Apply(id, ctx);
            Assert.Equal((chips, mult, mulMult, wax, score), (e.addChips, e.addMult, e.mulMult, e.refundWax, e.addScore));
            // Any must be true exactly when some field differs from neutral: zero for the adds and
            // refund, 1 for mulMult.
            Assert.Equal(chips != 0 || mult != 0 || mulMult != 1f || wax != 0 || score != 0, e.Any);
        }
    }
}
