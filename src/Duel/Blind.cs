/*
 * Builds the fifteen goals of a run: five nights of three candles, where the third candle of each
 * night is a boss with a rule. NewRun shuffles the boss table once per run and keeps bosses out of
 * nights below their minNight. It then stores one boss and one random suit per night in static
 * arrays. Get turns a flat candle index into a Blind value, computing the goal from the night's
 * base and attaching the stored boss to the third candle. Get rolls a run itself if NewRun has not
 * run yet.
 */
using System;
using System.Linq;
using Jam.Cards;

namespace Jam.Duel
{
    // One night: three candles in a row - small shadow, thick shadow, night boss. Every candle
    // has a goal; the boss also has a rule, chosen at random for each night of the run.
    public struct Blind
    {
        public int  night;
        public int  index;        // 1..3 - candle order within the night
        public int  target;
        public BossRule rule;
        public Suit silencedSuit; // used when rule == SuitSilenced
        public string name;       // card name on the heap (Cyrillic)

        /// <summary>
        /// True only for the third candle of a night, since Get leaves rule at None for the first
        /// two and every boss entry carries a rule other than None.
        /// </summary>
        public bool IsBoss => rule != BossRule.None;

        /// <summary>
        /// Short label here and a full sentence in RuleText for the same rule; both give an empty
        /// string for BossRule.None. A card of the silenced suit is built only to read its
        /// SuitName.
        /// </summary>
        public string ShortRule => rule switch
        {
            BossRule.SuitSilenced => new Card(silencedSuit, 2).SuitName + ": не приносят очков",
            BossRule.NoDiscards   => "Сбросы запрещены",
            BossRule.OneHandLess  => "Воск тает в 1,5 раза быстрее",
            BossRule.FacesSilenced => "J, Q, K не приносят очков",
            BossRule.EvenSilenced  => "2, 4, 6, 8, 10 не приносят очков",
            BossRule.OddSilenced   => "3, 5, 7, 9 не приносят очков",
            BossRule.SmallHand     => "В руке на 2 карты меньше",
            BossRule.NarrowPlay    => "Не больше 4 карт за ход",
            BossRule.FewerPlays    => "Всего 3 хода",
            BossRule.NoRepeat      => "Повтор комбинации: половина очков",
            BossRule.ItemsAsleep   => "Твои вещи не работают",
            BossRule.MultHalved    => "Множитель делится пополам",
            BossRule.CostlyDiscards=> "Сбросы втрое дороже",
            _ => ""
        };

        public string RuleText => rule switch
        {
            BossRule.SuitSilenced => "Карты масти «" + new Card(silencedSuit, 2).SuitName + "» не приносят очков",
            BossRule.NoDiscards   => "Сбросы запрещены",
            BossRule.OneHandLess  => "Каждый ход сжигает в 1,5 раза больше воска",
            BossRule.FacesSilenced => "Карты J, Q и K не приносят очков",
            BossRule.EvenSilenced => "Чётные карты (2, 4, 6, 8, 10) не приносят очков",
            BossRule.OddSilenced  => "Нечётные карты (3, 5, 7, 9) не приносят очков",
            BossRule.SmallHand    => "В руке на 2 карты меньше",
            BossRule.NarrowPlay   => "За ход можно выложить не больше 4 карт",
            BossRule.FewerPlays   => "У тебя всего 3 хода",
            BossRule.NoRepeat     => "Та же комбинация два хода подряд даёт половину очков",
            BossRule.ItemsAsleep  => "Вещи на твоей стороне стола не работают",
            BossRule.MultHalved   => "Итоговый множитель делится пополам",
            BossRule.CostlyDiscards => "Каждый сброс стоит втрое больше воска",
            _ => ""
        };
    }

    // Five nights. Goals grow fast from night to night.
    public static class Run
    {
        public const int Nights = 5;

        /// <summary>
        /// minNight is the earliest 1-based night this boss may take.
        /// </summary>
        struct BossDef { public BossRule rule; public string name; public int minNight; }

        /// <summary>
        /// Goal of the first candle of each night, indexed by night minus one; Get scales it by 1,
        /// 1.5 and 2 for the three candles.
        /// </summary>
        static readonly int[] NightBase = { 300, 650, 1100, 1800, 2800 };

        static readonly BossDef[] Bosses =
        {
            new BossDef { rule = BossRule.SuitSilenced, name = "", minNight = 1 },
            new BossDef { rule = BossRule.NoDiscards,   name = "Безмолвная тень", minNight = 1 },
            new BossDef { rule = BossRule.OneHandLess,  name = "Пустой стул",     minNight = 2 },
            new BossDef { rule = BossRule.FacesSilenced, name = "Безликая тень", minNight = 1 },
            new BossDef { rule = BossRule.EvenSilenced,  name = "Тень-счетовод",  minNight = 1 },
            new BossDef { rule = BossRule.OddSilenced,   name = "Тень-звездочёт", minNight = 1 },
            new BossDef { rule = BossRule.SmallHand,     name = "Тень-воровка",  minNight = 1 },
            new BossDef { rule = BossRule.NarrowPlay,    name = "Тесная тень",   minNight = 1 },
            new BossDef { rule = BossRule.FewerPlays,    name = "Нетерпеливая тень", minNight = 2 },
            new BossDef { rule = BossRule.NoRepeat,      name = "Капризная тень",    minNight = 1 },
            new BossDef { rule = BossRule.ItemsAsleep,   name = "Слепая тень",       minNight = 2 },
            new BossDef { rule = BossRule.MultHalved,    name = "Тяжёлая тень",      minNight = 2 },
            new BossDef { rule = BossRule.CostlyDiscards,name = "Жадная тень",       minNight = 1 },
        };

        /// <summary>
        /// Boss and suit per night from the last NewRun, indexed by night minus one and read by
        /// every Get until the next NewRun.
        /// </summary>
        static readonly BossDef[] _picked = new BossDef[Nights];
        static readonly Suit[]    _suits  = new Suit[Nights];
        static bool _rolled;

        // The suit boss's name depends on the silenced suit.
        static string SuitBossName(Suit s) => s switch
        {
            Suit.Candle => "Тень-гасильщица",
            Suit.Spark  => "Сырая тень",
            Suit.Smoke  => "Тень без дыма",
            _           => "Мотылиная тень",
        };

        // How many candles total in the run (15).
        public static int Count => Nights * 3;

        public static void NewRun(Random rng)
        {
            // OrderBy draws one random key per entry, giving a random order of all thirteen
            // bosses.
            var shuffled = Bosses.OrderBy(_ => rng.Next()).ToList();

            // A late boss must not land early: pull the first ones in until every
            // slot has a boss it's allowed to have.
            for (int i = 0; i < shuffled.Count; i++)
            {
                // Slot i holds the boss for night i + 1. If that boss is too early, the first
                // later boss allowed on that night moves in front and the rest shift back.
                // Example: [FewerPlays (min 2), NoDiscards (min 1), ...] becomes [NoDiscards,
                // FewerPlays, ...] at i = 0, and FewerPlays then fits slot 1. If no later boss
                // fits, the slot stays as it is.
                if (shuffled[i].minNight <= i + 1) continue;
                int j = shuffled.FindIndex(i + 1, x => x.minNight <= i + 1);
                if (j < 0) continue;
                var d = shuffled[j];
                shuffled.RemoveAt(j);
                shuffled.Insert(i, d);
            }

            for (int i = 0; i < Nights; i++)
            {
                // With thirteen bosses and five nights the modulo never wraps, so each night gets
                // a different boss.
                _picked[i] = shuffled[i % shuffled.Count];
                // A suit is rolled for every night, whatever its boss, but only SuitSilenced reads
                // it; the cast takes enum values 0 to 3.
                _suits[i]  = (Suit)rng.Next(4);
            }
            _rolled = true;
        }

        public static Blind Get(int i)
        {
            // An unseeded Random lets Get work before any NewRun call.
            if (!_rolled) NewRun(new Random());
            // The flat index splits into night and candle: i = 7 gives night 3, index 2. An index
            // of 15 or more reaches past NightBase and throws IndexOutOfRangeException.
            int night = i / 3 + 1;       // 1..5
            int index = i % 3 + 1;       // 1..3
            int b = NightBase[night - 1];
            // Integer math: night 2 gives goals 650, 975 and 1300; night 5 gives 2800, 4200 and
            // 5600. The third candle's empty name is replaced below.
            var bl = new Blind
            {
                night = night, index = index,
                target = index == 1 ? b : index == 2 ? b * 3 / 2 : b * 2,
                rule = BossRule.None,
                name = index switch { 2 => "Густая тень", 1 => "Блуждающая тень", _ => "" }
            };
            if (index == 3)
            {
                var boss = _picked[night - 1];
                bl.rule = boss.rule;
                bl.silencedSuit = _suits[night - 1];
                // The suit boss's table name is empty, so its name comes from the rolled suit.
                bl.name = boss.rule == BossRule.SuitSilenced ? SuitBossName(bl.silencedSuit) : boss.name;
            }
            return bl;
        }
    }
}
