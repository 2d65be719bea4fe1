/*
 * Defines the shop items and computes each item's contribution to a single play. A caller fills a
 * PlayContext with the hand type, scoring cards, played cards and counters. It passes that context
 * with an ItemId to Apply and gets back an ItemEffect of additive and multiplicative parts. Get
 * finds an item's price and texts in All by id. Apply only reads ctx, so items don't affect each
 * other through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;

namespace Jam.Shop
{
    /// <summary>
    /// Контекст одного хода — все входы формулы счёта. Счётчик ходов нужен
    /// ровно одной вещи (Будильник: первый ход против каждой тени).
    /// </summary>
    public class PlayContext
    {
        public HandType type;
        /// <summary>
        /// Cards that count toward the hand. Lighter, GasMask, Wine, OilLamp and Spectacles count
        /// suits or ranks here, while Nerdosaur reads played instead.
        /// </summary>
        public List<Card> scoring;
        public int cardsPlayed;
        public int waxAfterPay; // воск после оплаты, до возврата за ход
        public List<Card> played;    // вся выложенная рука (Нердозавр)
        public int playIndex;        // 0 = первый ход против этой тени (Будильник)
        public int discardsSinceLastPlay; // для Утки
        public int ownedCount;            // включая эту вещь (Шахматы)
    }

    public struct ItemEffect
    {
        public int addChips, addMult, refundWax, addScore;
        public float mulMult;
        /// <summary>
        /// True when any field differs from the neutral values: adds at 0 and mulMult at 1.
        /// </summary>
        public bool Any => addChips != 0 || addMult != 0 || mulMult != 1f ||
                           refundWax != 0 || addScore != 0;
    }

    /// <summary>
    /// Каталог вещей магазина. Эффекты выражены атомами формулы
    /// (фишки, +множитель, ×множитель, воск, очки).
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// model names the 3D model to use; the Nerdosaur entry has null.
        /// </summary>
        public class Def
        {
            public ItemId id;
            public string name, desc, model;
            public int price;
            public bool legendary;
        }

        public static readonly Def[] All =
        {
            new Def { id = ItemId.PocketWatch, price = 25, model = "pocket_watch",
                      name = "Карманные часы",
                      desc = "Сбросы не тратят воск" },
            new Def { id = ItemId.Lighter, price = 20, model = "vintage_lighter",
                      name = "Зажигалка",
                      desc = "+4 к множителю, если в комбинации есть Искра" },
            new Def { id = ItemId.Cigarettes, price = 15, model = "cigarette_pack",
                      name = "Пачка сигарет",
                      desc = "+20 фишек каждой комбинации" },
            new Def { id = ItemId.Jug, price = 20, model = "jug_01",
                      name = "Кувшин",
                      desc = "+3 к множителю за Пару и Две пары" },
            new Def { id = ItemId.MantelClock, price = 30, model = "mantel_clock_01",
                      name = "Каминные часы",
                      desc = "Полночь: ×2 множитель, если после хода в свече меньше 40 воска" },
            new Def { id = ItemId.GasMask, price = 20, model = "old_gas_mask",
                      name = "Противогаз",
                      desc = "Каждая карта Дыма даёт +10 фишек" },
            new Def { id = ItemId.Wine, price = 20, model = "wine_bottles_01",
                      name = "Бутылки вина",
                      desc = "Каждый Мотылёк даёт +2 к множителю" },
            new Def { id = ItemId.Candleholder, price = 25, model = "brass_candleholders",
                      name = "Старый подсвечник",
                      desc = "Каждый ход возвращает 6 воска" },
            new Def { id = ItemId.OilLamp, price = 25, model = "vintage_oil_lamp",
                      name = "Масляная лампа",
                      desc = "Каждая карта Свечи даёт +3 к множителю" },
            new Def { id = ItemId.Magnifier, price = 20, model = "magnifying_glass_01",
                      name = "Лупа",
                      desc = "Старшая карта: ×4 множитель" },
            new Def { id = ItemId.Chess, price = 30, model = "chess_set",
                      name = "Шахматы",
                      desc = "+1 к множителю за каждую твою вещь на столе (включая эту)" },
            new Def { id = ItemId.Goblets, price = 25, model = "brass_goblets",
                      name = "Латунные кубки",
                      desc = "+5 к множителю за Тройку и Фулл-хаус" },
            new Def { id = ItemId.AlarmClock, price = 20, model = "alarm_clock_01",
                      name = "Будильник",
                      desc = "Первый ход против каждой тени: ×2 множитель" },
            new Def { id = ItemId.Spectacles, price = 15, model = "round_spectacles",
                      name = "Круглые очки",
                      desc = "Каждая J, Q и K в комбинации даёт +10 фишек" },
            new Def { id = ItemId.Duck, price = 10, model = "rubber_duck_toy",
                      name = "Резиновая уточка",
                      desc = "+2 к множителю за каждый сброс, сделанный перед этим ходом" },
            new Def { id = ItemId.Elephant, price = 25, model = "carved_wooden_elephant",
                      name = "Деревянный слон",
                      desc = "+40 фишек за Флеш" },
            new Def { id = ItemId.Binoculars, price = 20, model = "binoculars",
                      name = "Бинокль",
                      desc = "+4 к множителю за Стрит" },
            new Def { id = ItemId.Nerdosaur, price = 45, model = null, legendary = true,
                      name = "Легендарный Нердозавр",
                      desc = "Складывает номиналы всех выложенных карт (J=11, Q=12, K=13, A=14).\nСумма нечётная: ×4 множитель.\nСумма чётная: +100 очков к ходу." },
        };

        /// <summary>
        /// First throws InvalidOperationException when no Def in All has the id.
        /// </summary>
        public static Def Get(ItemId id) => All.First(d => d.id == id);

        /// <summary>Сумма номиналов выложенных карт по шкале J=11, Q=12,
        /// K=13, A=14.</summary>
        public static int NerdSum(List<Card> cards)
        {
            // A null list counts as a sum of 0. That is even, so Nerdosaur then gives +100 score.
            if (cards == null) return 0;
            // Sums Card.rank as stored; for example, ranks 11, 12 and 5 give 28.
            return cards.Sum(c => c.rank);
        }

        /// <summary>
        /// Uses trial division up to √n: 49 is rejected at i = 7, and 53 passes because 8·8 &gt;
        /// 53.
        /// </summary>
        public static bool IsPrime(int n)
        {
            if (n < 2) return false;
            for (int i = 2; i * i <= n; i++)
                if (n % i == 0) return false;
            return true;
        }

        // эффект вещи для одного хода
        public static ItemEffect Apply(ItemId id, PlayContext ctx)
        {
            // Starts neutral, with zero adds and ×1. Ids without a case below, such as
            // PocketWatch, return this unchanged.
            var e = new ItemEffect { mulMult = 1f };
            switch (id)
            {
                case ItemId.Lighter:
                    if (ctx.scoring.Any(c => c.suit == Suit.Spark)) e.addMult = 4;
                    break;
                case ItemId.Cigarettes: e.addChips = 20; break;
                case ItemId.Jug:
                    if (ctx.type == HandType.Pair || ctx.type == HandType.TwoPair)
                        e.addMult = 3;
                    break;
                case ItemId.MantelClock:
                    // Reads wax after the play is paid for and before refunds, so Candleholder's 6
                    // wax does not push it to 40 or above.
                    if (ctx.waxAfterPay < 40) e.mulMult = 2f;
                    break;
                case ItemId.GasMask:
                    // Counts per matching card: two Smoke cards among the scoring cards give +20
                    // chips.
                    e.addChips = 10 * ctx.scoring.Count(c => c.suit == Suit.Smoke);
                    break;
                case ItemId.Wine:
                    e.addMult = 2 * ctx.scoring.Count(c => c.suit == Suit.Moth);
                    break;
                case ItemId.Candleholder: e.refundWax = 6; break;
                case ItemId.OilLamp: e.addMult = 3 * ctx.scoring.Count(c => c.suit == Suit.Candle); break;
                case ItemId.Magnifier:
                    if (ctx.type == HandType.HighCard) e.mulMult = 4f;
                    break;
                // ownedCount already includes this Chess, so owning three items gives +3.
                case ItemId.Chess: e.addMult = ctx.ownedCount; break;
                case ItemId.Goblets:
                    if (ctx.type == HandType.ThreeOfAKind || ctx.type == HandType.FullHouse)
                        e.addMult = 5;
                    break;
                case ItemId.AlarmClock:
                    if (ctx.playIndex == 0) e.mulMult = 2f;
                    break;
                case ItemId.Spectacles:
                    // Ranks 11–13 are J, Q and K; aces (14) don't count.
                    e.addChips = 10 * ctx.scoring.Count(c => c.rank >= 11 && c.rank <= 13);
                    break;
                case ItemId.Duck:
                    // Three discards since the last play give +6.
                    e.addMult = 2 * ctx.discardsSinceLastPlay;
                    break;
                case ItemId.Elephant:
                    if (ctx.type == HandType.Flush) e.addChips = 40;
                    break;
                case ItemId.Binoculars:
                    if (ctx.type == HandType.Straight) e.addMult = 4;
                    break;
                case ItemId.Nerdosaur:
                {
                    int sum = NerdSum(ctx.played);
                    // Played ranks 2, 3, 4 sum to 9, which is odd, so the effect is ×4. Ranks 2
                    // and 4 sum to 6, so it is +100 score. The two outcomes never combine.
                    if (sum % 2 == 1) e.mulMult = 4f; else e.addScore = 100;
                    break;
                }
            }
            return e;
        }
    }
}
