/*
 * Keeps a seeded draw pile and a discard pile of the 52 cards, dealing from the end of the draw
 * pile. Draw refills the pile from the discards and reshuffles when it runs dry, while TryDraw
 * just reports false.
 */
using System;
using System.Collections.Generic;

namespace Jam.Cards
{
    public class Deck
    {
        readonly List<Card> _draw = new();
        readonly List<Card> _discard = new();
        readonly Random _rng;

        public int Count => _draw.Count;
        public int Total => 52;

        public void Reset()
        {
            _draw.Clear(); _discard.Clear();
            for (int s = 0; s < 4; s++)
                for (int r = 2; r <= 14; r++)
                    _draw.Add(new Card((Suit)s, r));
            Shuffle(_draw);
        }

        public bool TryDraw(out Card c)
        {
            if (_draw.Count == 0) { c = default; return false; }
            c = _draw[_draw.Count - 1];
            _draw.RemoveAt(_draw.Count - 1);
            return true;
        }

        public Deck(int seed)
        {
            // The same seed always yields the same shuffles, since Reset and every reshuffle draw
            // from this one generator.
            _rng = new Random(seed);
            for (int s = 0; s < 4; s++)
                for (int r = 2; r <= 14; r++)
                    _draw.Add(new Card((Suit)s, r));
            Shuffle(_draw);
        }

        public Card Draw()
        {
            if (_draw.Count == 0)
            {
                _draw.AddRange(_discard);
                _discard.Clear();
                Shuffle(_draw);
            }
            var c = _draw[_draw.Count - 1];
            _draw.RemoveAt(_draw.Count - 1);
            return c;
        }

        public void Discard(Card c) => _discard.Add(c);

        void Shuffle(List<Card> list)
        {
            // Fisher–Yates shuffle: each position from the end swaps with a random index at or
            // below it; for example, i = 51 picks j in 0..51.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
