using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using Jam.UI;
using Player;
using Xunit;

// The engine stand-in and the game keep static state: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jam.Tests
{
    /// <summary>Plays the game through Boot and the stand-in player, as a person does.</summary>
    public sealed class Play
    {
        public readonly GamePlayer P;
        public readonly DuelController Duel;
        public string Screen { get; private set; } = "";

        public Play(Action<DuelController> tune = null, float frame = 1f / 60f, bool webgl = false, bool hints = true)
        {
            TutorialUI.Enabled = hints;
            MainMenu.SkipNextTime = false;
            P = new GamePlayer(webgl, frame);
            P.Start();
            Duel = UnityEngine.Object.FindFirstObjectByType<DuelController>();
            tune?.Invoke(Duel);
        }

        /// <summary>Runs the commands, then looks.</summary>
        public string Do(params string[] commands)
        {
            foreach (var c in commands) Assert.Equal("", P.Run(c));
            return Screen = P.Run("look");
        }

        public string Text(string name) =>
            Screen.Split('\n').Where(l => l.StartsWith(name + ": ")).Select(l => l[(name.Length + 2)..]).FirstOrDefault();

        public bool Shows(string s) => Screen.Contains(s);

        /// <summary>Waits until the screen shows s, at most the given game time.</summary>
        public bool WaitFor(string s, float seconds = 30f)
        {
            for (float t = 0; t < seconds; t += 0.25f)
                if (Do("wait 0.25").Contains(s)) return true;
            return false;
        }

        /// <summary>Lights the candle, then closes the first hand's lessons.</summary>
        public Play Begin()
        {
            Do("key enter");
            while (TutorialUI.Enabled && WaitFor("(okButton)", 10f)) Do("wait 0.4", "click okButton", "wait 0.3");
            Assert.True(WaitFor("(combosButton)") && WaitFor("Выбери до"));
            return this;
        }

        public List<Card> Hand() => Screen.Split('\n').Where(l => l.StartsWith("[Card ")).Select(l => Parse(l[6..^1])).ToList();

        // "7 Искра" back to its card, through the game's own labels.
        public static Card Parse(string s) =>
            Enumerable.Range(0, 4).SelectMany(suit => Enumerable.Range(2, 13), (suit, rank) => new Card((Suit)suit, rank))
                .Single(c => c.ToString() == s);

        public void Choose(IEnumerable<Card> cards) { foreach (var c in cards) Do("click Card " + c); }

        /// <summary>Chooses the strongest hand of at most max cards and plays it; returns the score shown after.</summary>
        public int PlayBest(int max = 5)
        {
            Do("wait 0.1");
            var best = PokerHands.Ranked(Hand(), max)[0].cards;
            Choose(best);
            Do("click playButton");
            WaitFor("Выбери до", 15f);
            return Score();
        }

        public int Score() => int.Parse(Text("targetText").Split(" / ")[1]);
        public int Wax() => int.Parse(Text("waxText"));
    }
}
