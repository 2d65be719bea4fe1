/*
 * Starts games until the night's boss shadow carries a chosen rule, then plays that boss through
 * the Play harness and checks what the rule does to the screen texts, the wax, the hand size and
 * the score. Boss() is the shared entry: it picks the starting blind, matches the shown short rule
 * against candidate Blind values, can reject unsuitable dealt hands and checks the banner. The
 * tests then choose cards, click play and wait for the shown score to settle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using Xunit;

namespace Jam.Tests
{
    /// <summary>Every third shadow is a boss: its rule shows on the screen, and play follows it.</summary>
    public class BossTests
    {
        // Rules allowed on night 1 are sought at its boss (1 in 9 starts); the rest at night 2's.
        static readonly BossRule[] Late = { BossRule.OneHandLess, BossRule.FewerPlays, BossRule.MultHalved };

        /// <summary>Starts games until the boss has the rule and the dealt hand suits the test.</summary>
        static (Play g, Blind b) Boss(BossRule rule, Func<Blind, List<Card>, bool> suits = null)
        {
            // Blinds count from 0, so at / 3 + 1 is the night checked below: blind 2 gives night 1
            // and blind 5 gives night 2, each night's third shadow.
            int at = Late.Contains(rule) ? 5 : 2;
            // The run is seeded from the clock, and nearby seeds give alike runs: the search is bounded by time,
            // so that it spans enough seeds, not by a count of games.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Each try is a fresh game; the loop gives up only after 60 s of wall time.
            while (clock.Elapsed.TotalSeconds < 60)
            {
                // Hints are off so no lesson dialog covers the boss screen.
                var g = new Play(d => d.startBlind = at, frame: 0.05f, hints: false);
                // Lights the candle, then lets two seconds of game time pass before reading the
                // rule text.
                g.Do("key enter", "wait 2");
                var shown = g.Text("ruleText");
                Assert.NotNull(shown);
                // SuitSilenced's short text can differ by suit, so all four suits are tried as
                // silencedSuit and the one whose ShortRule equals the shown text is kept.
                var b = Enumerable.Range(0, 4).Select(s => new Blind { rule = rule, silencedSuit = (Suit)s })
                    .FirstOrDefault(x => x.ShortRule == shown);
                if (b.rule != rule) continue;
                // The prompt means the hand is dealt, which the suits filter below needs.
                Assert.True(g.WaitFor("Выбери до"));
                if (suits != null && !suits(b, g.Hand())) continue;
                // The banner names the boss over its full rule.
                var name = g.Text("runInfo").Split(" / ")[1];
                Assert.StartsWith($"Ночь {at / 3 + 1}  ·  Тень 3/3", g.Text("runInfo"));
                Assert.Equal($"{name} / {b.RuleText}", g.Text("message"));
                return (g, b);
            }
            throw new Xunit.Sdk.XunitException($"{rule} never came");
        }

        static void PlayCards(Play g, IEnumerable<Card> cards)
        {
            g.Choose(cards);
            g.Do("click playButton");
        }

        /// <summary>Waits for the shown score to settle on the expected one.</summary>
        static void ScoreIs(Play g, int expected)
        {
            // At most 60 waits of 0.25 s, so 15 s of game time, before the final assertion.
            for (int i = 0; i < 60 && g.Score() != expected; i++) g.Do("wait 0.25");
            Assert.Equal(expected, g.Score());
        }

        /// <summary>
        /// Ranks run from 2 to 14, so the ace (14) is never even- or odd-silenced; the default case
        /// is OddSilenced, covering 3, 5, 7 and 9.
        /// </summary>
        static Func<Card, bool> Silenced(Blind b) => b.rule switch
        {
            BossRule.SuitSilenced => c => c.suit == b.silencedSuit,
            BossRule.FacesSilenced => c => c.rank >= 11 && c.rank <= 13,
            BossRule.EvenSilenced => c => c.rank % 2 == 0 && c.rank <= 10,
            _ => c => c.rank % 2 == 1 && c.rank <= 10,
        };

        [Theory]
        [InlineData(BossRule.SuitSilenced)]
        [InlineData(BossRule.FacesSilenced)]
        [InlineData(BossRule.EvenSilenced)]
        [InlineData(BossRule.OddSilenced)]
        public void SilencedCardsAreMarkedAndScoreNoChips(BossRule rule)
        {
            // Only a hand holding a silenced card can show one crossed out and scored without
            // chips.
            var (g, b) = Boss(rule, (b, hand) => hand.Any(Silenced(b)));
            var off = Silenced(b);
            // Crossed as dealt: the silenced ones and no other.
            var views = UnityEngine.Object.FindObjectsByType<CardView>(UnityEngine.FindObjectsSortMode.None);
            // Eight views are the dealt hand.
            Assert.Equal(8, views.Length);
            Assert.All(views, v => Assert.Equal(off(v.card), v.Debuffed));

            // The strongest hand with a silenced card among its scoring ones: their chips are left out.
            var (cards, r) = PokerHands.Ranked(g.Hand(), 5).First(x => x.result.scoring.Any(off));
            // Base chips plus the chips of the unsilenced scoring cards only.
            int chips = r.baseChips + r.scoring.Where(c => !off(c)).Sum(PokerHands.CardChips);
            g.Choose(cards);
            Assert.Equal($"{r.Name}   {chips} × {r.mult} = {chips * r.mult}   ({r.scoring.Count(off)} без очков)", g.Text("preview"));
            g.Do("click playButton");
            ScoreIs(g, chips * r.mult);
        }

        [Theory]
        [InlineData(BossRule.NoDiscards, "Сбросы запрещены", 120)]
        [InlineData(BossRule.CostlyDiscards, "Сбросить   −15 воска", 105)]
        [InlineData(BossRule.OneHandLess, "Сбросить   −8 воска", 112)]
        public void DiscardsFollowTheRule(BossRule rule, string label, int waxAfter)
        {
            var (g, _) = Boss(rule);
            g.Choose(g.Hand().Take(1));
            Assert.Equal(label, g.Text("discardLabel"));
            Assert.Equal(rule != BossRule.NoDiscards, g.Shows("(discardButton)"));
            if (rule != BossRule.NoDiscards)
                g.Do("click discardButton", "wait 2");
            // From 120 wax: no discard leaves 120, a 15-wax discard 105, an 8-wax one 112.
            Assert.Equal(waxAfter, g.Wax());
            Assert.Contains(rule == BossRule.NoDiscards ? "Сбросы  0" : "Сбросы  4", g.Text("resourcesText"));
        }

        [Fact]
        public void HeavyBurnTakesHalfAsMuchAgainForEveryPlay()
        {
            var (g, _) = Boss(BossRule.OneHandLess);
            Assert.Contains("ход стоит 18–42 воска", g.Text("preview"));
            g.Choose(g.Hand().Take(3));
            // Three cards cost 30 wax here, so 120 drops to 90 once the turn is back.
            Assert.Equal("Сыграть   −30 воска", g.Text("playLabelText"));
            g.Do("click playButton");
            Assert.True(g.WaitFor("Выбери до"));
            Assert.Equal(90, g.Wax());
        }

        [Fact]
        public void SmallHandDealsTwoFewer()
        {
            var (g, _) = Boss(BossRule.SmallHand);
            Assert.Equal(6, g.Hand().Count);
            PlayCards(g, g.Hand().Take(2));
            Assert.True(g.WaitFor("Выбери до"));
            // The hand is refilled to 6 after two are played, not to the usual eight.
            Assert.Equal(6, g.Hand().Count);
        }

        [Fact]
        public void NarrowPlayTakesAtMostFourCards()
        {
            var (g, _) = Boss(BossRule.NarrowPlay);
            Assert.StartsWith("Выбери до 4 карт  ·  ход стоит 12–24 воска", g.Text("preview"));
            g.Choose(g.Hand().Take(5));
            // Five are chosen, yet the cost stays at 24, the top of the range, so the fifth card
            // adds nothing.
            Assert.Equal("Сыграть   −24 воска", g.Text("playLabelText"));
        }

        [Fact]
        public void FewerPlaysEndsTheShadowAfterThree()
        {
            var (g, _) = Boss(BossRule.FewerPlays);
            Assert.Contains("Ходы  3", g.Text("resourcesText"));
            for (int i = 0; i < 3; i++)
            {
                PlayCards(g, g.Hand().Take(1));
                // The first two plays give the turn back; the third ends the shadow with no plays
                // left.
                Assert.True(g.WaitFor(i < 2 ? "Выбери до" : "Ходы кончились", 15f));
            }
        }

        [Fact]
        public void SameHandTwiceInARowScoresHalf()
        {
            var (g, _) = Boss(BossRule.NoRepeat);
            // Single cards are always a high card.
            var first = PokerHands.Evaluate(g.Hand().Take(1).ToList());
            PlayCards(g, g.Hand().Take(1));
            Assert.True(g.WaitFor("Выбери до", 15f));
            ScoreIs(g, first.Score);
            var second = PokerHands.Evaluate(g.Hand().Take(1).ToList());
            PlayCards(g, g.Hand().Take(1));
            // The repeated high card scores half with integer division, so a second score of 15
            // adds 7.
            ScoreIs(g, first.Score + second.Score / 2);
        }

        [Fact]
        public void MultIsHalvedRoundingUp()
        {
            // A mult above 1 makes the halving visible; (mult + 1) / 2 rounds up, so 3 gives 2 and
            // 1 stays 1.
            var (g, _) = Boss(BossRule.MultHalved, (_, hand) => PokerHands.Ranked(hand, 5)[0].result.mult > 1);
            var (cards, r) = PokerHands.Ranked(g.Hand(), 5)[0];
            PlayCards(g, cards);
            ScoreIs(g, r.Chips * ((r.mult + 1) / 2));
        }
    }
}
