using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using Xunit;

namespace Jam.Tests
{
    /// <summary>How a shadow ends: banished, then the shop; the run lost, or won at dawn; and the new run after.</summary>
    public class OutcomeTests
    {
        static Play Start(int blind, Action<DuelController> tune = null)
        {
            return new Play(d =>
            {
                d.startBlind = blind; d.handSize = d.maxPlay = 11; d.maxPlays = 99; d.startWax = d.maxWax = 9999;
                tune?.Invoke(d);
            }, 0.1f, hints: false).Begin();
        }

        // Plays the cards; returns the wax left after paying, once the turn is back or the shadow is
        // over. A play takes over 3 s; the banners it may end with stay longer than 2 s.
        static int Play(Play g, IEnumerable<Card> cards)
        {
            foreach (var c in cards) Assert.Equal("", g.P.Run("click Card " + c));
            int wax = int.Parse(g.Do("click playButton").Split('\n').First(l => l.StartsWith("waxText: "))[9..]);
            g.Do("wait 3");
            for (int i = 0; i < 20 && !new[] { "Выбери до", "рассеялась", " из " }.Any(g.Shows); i++) g.Do("wait 0.5");
            return wax;
        }

        static int PlayBest(Play g) => Play(g, PokerHands.Ranked(g.Hand(), 5)[0].cards);

        // The night's boss may silence cards or shrink the hand, but eleven cards played best still
        // beat 600 long before the deck runs out; a lost game is played again, a few times at most.
        [Fact]
        public void BanishingABossRefillsWaxEndsTheNightAndOpensTheShop()
        {
            for (int game = 0; game < 5; game++)
            {
                var g = Start(2, d => { d.startWax = d.maxWax = 500; d.refillOnWin = 1000; });
                int wax = 0;
                for (int i = 0; i < 40 && !g.Shows("рассеялась") && !g.Shows(" из "); i++) wax = PlayBest(g);
                if (!g.Shows("рассеялась")) continue;
                // The banner tells the gain the cap let in, not refillOnWin.
                Assert.Equal($"Тень рассеялась / свеча оплывает новым воском  +{500 - wax}", g.Text("message"));
                Assert.Equal(500, g.Wax());
                Assert.True(g.WaitFor("Ночь 1 позади", 5));
                Assert.True(g.WaitFor("(continueButton)", 10));
                Assert.Contains(g.Screen.Split('\n'), l => l.StartsWith("[Item") || l.StartsWith("[Seal") || l.StartsWith("[Note"));
                g.Do("click continueButton");
                Assert.True(g.WaitFor("Тень ждёт  650"));
                Assert.Equal("Ночь 2  ·  Тень 1/3 / Блуждающая тень", g.Text("runInfo"));
                return;
            }
            Assert.Fail("no boss banished in 5 games");
        }

        // Single cards never reach 300. Eleven cards or more make no flush or straight and score at
        // most 728 (four aces), so five plays of the whole deck stay below 4200. When the wax and the
        // plays run out at once, the wax is named.
        [Theory]
        [InlineData("Воск кончился", 0, 12, 1)]
        [InlineData("Ходы кончились", 0, 9999, 1)]
        [InlineData("Кончились карты", 13, 9999, 99)]
        public void LosingTellsWhyPutsOutTheCandleAndAClickStartsANewRun(string reason, int blind, int wax, int plays)
        {
            var g = Start(blind, d => { d.startWax = wax; d.maxWax = 9999; d.maxPlays = plays; });
            int target = blind == 0 ? 300 : 4200;
            for (int i = 0; i < 10 && !g.Shows(reason); i++) Play(g, blind == 0 ? g.Hand().Take(1) : g.Hand());
            Assert.Equal($"{reason} / {g.Score()} из {target}", g.Text("message"));
            Assert.True(g.WaitFor("Тьма забрала тебя", 6));
            Assert.Equal(0f, g.Duel.candle.lit);
            g.Do("wait 1", "click");
            var duel = UnityEngine.Object.FindFirstObjectByType<DuelController>();
            Assert.NotSame(g.Duel, duel);
            Assert.True(g.WaitFor("Ночь 1  ·  Тень 1/3", 5));
            Assert.DoesNotContain("(startButton)", g.Screen);
            Assert.False(Jam.UI.MainMenu.SkipNextTime);
            Assert.Equal(1f, duel.candle.lit);
        }

        // 5600 takes three royal flushes (1810 each) and a little more. Royal cards of at most
        // three suits are kept and the rest is played; a hand full of kept cards with none complete
        // ends the try. A boss that breaks the plan (fewer plays, silenced faces, a halved mult...)
        // is met with a new game too.
        static readonly string[] FairBosses = { "Пустой стул", "Тень-звездочёт", "Слепая тень", "Жадная тень", "Безмолвная тень" };

        static bool WinLastShadow(Play g)
        {
            if (!FairBosses.Any(b => g.Text("runInfo").EndsWith(b))) return false;
            var live = new List<Suit>();
            var done = new HashSet<Suit>(); // played, or seen while three suits were kept
            for (int i = 0; i < 40 && g.Shows("Выбери до"); i++)
            {
                var hand = g.Hand();
                foreach (var c in hand.Where(c => c.rank >= 10 && !live.Contains(c.suit) && !done.Contains(c.suit)))
                    if (live.Count < 3) live.Add(c.suit); else done.Add(c.suit);
                var royal = hand.Where(c => c.rank >= 10).GroupBy(c => c.suit).FirstOrDefault(s => s.Count() == 5);
                var pick = royal?.ToList() ?? hand.Where(c => c.rank < 10 || !live.Contains(c.suit)).ToList();
                if (royal != null) { live.Remove(royal.Key); done.Add(royal.Key); }
                if (pick.Count == 0) return false;
                Play(g, pick);
            }
            return g.Shows("рассеялась") && g.WaitFor("Рассвет", 5);
        }

        [Fact]
        public void WinningTheLastShadowBringsDawnAndAClickStartsANewRun()
        {
            // Runs and decks are seeded from the clock, and nearby seeds give alike games: bounded by time, not count.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Play g;
            bool won;
            do won = WinLastShadow(g = Start(14)); while (!won && clock.Elapsed.TotalSeconds < 90);
            Assert.True(won, "no win in 90 s of games");
            Assert.DoesNotContain("Ночь 5 позади", g.Screen);
            g.Do("wait 3");
            Assert.True(g.Shows("Рассвет") && !g.Shows("(continueButton)"));
            g.Do("click");
            Assert.True(g.WaitFor("Ночь 1  ·  Тень 1/3", 5));
            Assert.DoesNotContain("(startButton)", g.Screen);
        }
    }
}
