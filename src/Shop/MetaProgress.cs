/*
 * Holds prices, per-level bonuses and display texts for two kinds of shop upgrade: notes that
 * raise a poker hand type's level, and seals placed on single cards. Only constants and strings
 * live here; levels are passed in, not stored.
 */
using UnityEngine;
using Jam.Cards;

namespace Jam.Shop
{
    /// <summary>Апгрейды комбинаций покера: записки. Каждый уровень навсегда
    /// добавляет комбинации фишки и множитель.</summary>
    public static class Notes
    {
        public const int Price = 12;
        public const int ChipsPerLevel = 15;
        public const int MultPerLevel = 1;

        public static readonly HandType[] Pool =
        {
            HandType.HighCard, HandType.Pair, HandType.TwoPair, HandType.SixSeven,
            HandType.ThreeOfAKind, HandType.Straight, HandType.Flush,
            HandType.FullHouse, HandType.FourOfAKind
        };

        public static string Name(HandType t) => "Записка: " + PokerHands.Name(t);
        /// <summary>
        /// level is the current level, and the text shows the step to the next one: level 2 reads
        /// "2 → 3", with +15 chips and +1 mult per level.
        /// </summary>
        public static string Desc(HandType t, int level) =>
            $"Комбинация «{PokerHands.Name(t)}» навсегда сильнее: " +
            $"+{ChipsPerLevel} фишек и +{MultPerLevel} к множителю\n" +
            $"Сейчас: уровень {level} → {level + 1}";
    }

    /// <summary>Печати на карты: красная — фишки, золотая — множитель, чёрная — воск.</summary>
    public static class Seals
    {
        public const int Price = 15;
        /// <summary>
        /// Any value other than Red or Gold gets the black-seal name, and Desc does the same.
        /// </summary>
        public static string Name(SealType s) => s switch
        {
            SealType.Red => "Красная печать",
            SealType.Gold => "Золотая печать",
            _ => "Чёрная печать"
        };
        public static string Desc(SealType s) => s switch
        {
            SealType.Red => "Капля воска на выбранную карту: +15 фишек, когда карта приносит очки",
            SealType.Gold => "Капля воска на выбранную карту: +2 к множителю, когда карта приносит очки",
            _ => "Капля воска на выбранную карту: возвращает 5 воска, когда карта приносит очки"
        };
    }
}
