/*
 * Starts fresh games through Play with default settings and checks the menu, the first deal, the
 * order of the three lessons, the preview and cost shown for chosen cards, and the wax and hand
 * after a play or a discard. Tests that call Begin start from a dealt hand.
 */
using System.Linq;
using Jam.Cards;
using Xunit;

namespace Jam.Tests
{
    /// <summary>The start: the menu, the deal and the lessons, choosing, playing and discarding.</summary>
    public class StartTests
    {
        [Theory]
        [InlineData("click Candle")]
        [InlineData("key enter")]
        public void MenuStartsTheGame(string start)
        {
            var g = new Play();
            g.Do("wait 1");
            Assert.True(g.Shows("(startButton)") && g.Shows("[Candle]"));
            g.Do("wait 1");
            // Before the game starts, nothing on the screen mentions the night.
            Assert.DoesNotContain("Ночь", g.Screen);
            g.Do(start);
            // Both a click on the candle and the enter key start the game and show the first
            // target of 300.
            Assert.True(g.WaitFor("Тень ждёт  300"));
            Assert.DoesNotContain("(startButton)", g.Screen);
        }

        [Fact]
        public void DealsEightThenShowsEachLessonOnce()
        {
            var g = new Play();
            g.Do("key enter");
            Assert.True(g.WaitFor("Твоя свеча"));
            Assert.Equal(8, g.Hand().Count);
            // Each lesson is closed by a different input (ok button, space, enter), and no title
            // is left afterwards.
            g.Do("wait 0.5", "click okButton", "wait 0.5");
            Assert.Equal("Как победить", g.Text("title"));
            g.Do("wait 0.5", "key space", "wait 0.5");
            Assert.Equal("Как ходить", g.Text("title"));
            g.Do("wait 0.5", "key enter", "wait 0.5");
            Assert.Null(g.Text("title"));
            g.PlayBest();
            // After a play, none of the three lessons appears again.
            Assert.DoesNotContain(g.Text("title"), new[] { "Твоя свеча", "Как победить", "Как ходить" });
        }

        [Fact]
        public void ChoosingShowsComboScoreAndCost()
        {
            var g = new Play().Begin();
            var hand = g.Hand();
            // The first ranked play of exactly two cards is taken, so its cost is known.
            var pick = PokerHands.Ranked(hand, 2).First(r => r.cards.Count == 2);
            g.Choose(pick.cards);
            var r = pick.result;
            Assert.Equal($"{r.Name}   {r.Chips} × {r.mult} = {r.Score}", g.Text("preview"));
            // A two-card play costs 8 + 4 × 2 = 16 wax.
            Assert.Equal("Сыграть   −16 воска", g.Text("playLabelText"));
            g.Do("click Card " + pick.cards[0]);
            // Unchoosing a card re-evaluates only the cards still chosen.
            Assert.StartsWith(PokerHands.Evaluate(pick.cards.Skip(1).ToList()).Name + " ", g.Text("preview"));
        }

        [Fact]
        public void PlayingAHandScoresAndPaysWax()
        {
            var g = new Play().Begin();
            // Two cards score at most 64, so the shadow (300) stands and no refill hides the cost.
            var best = PokerHands.Ranked(g.Hand(), 2)[0];
            Assert.Equal(best.result.Score, g.PlayBest(2));
            // The candle starts at 120, and a play costs 8 plus 4 per card: two cards leave 104.
            Assert.Equal(120 - (8 + 4 * best.cards.Count), g.Wax());
            Assert.Equal(8, g.Hand().Count);
        }

        [Fact]
        public void DiscardDealsNewCardsAndPays()
        {
            var g = new Play().Begin();
            var old = g.Hand().Take(3).ToList();
            g.Choose(old);
            g.Do("click discardButton", "wait 2");
            // A discard of three cards costs 5 wax: 120 → 115.
            Assert.Equal(115, g.Wax());
            Assert.Equal(8, g.Hand().Count);
            // The refill deals only new cards, none of the three discarded.
            Assert.Empty(g.Hand().Intersect(old));
            Assert.Contains("Сбросы  4", g.Text("resourcesText"));
        }
    }
}
