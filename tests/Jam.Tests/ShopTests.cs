/*
 * Runs whole games through the Play harness up to the shop that follows the first win, then checks
 * the offers, prices, tooltips, wax sums, item slots, seals, notes and the blind-shadow boss.
 * ToShop builds a tuned duel and calls Win, which keeps playing the best hand until the score
 * reaches the target parsed from the screen. ToShopWith reruns that until a check on the shop
 * screen holds. Offers, Price and SellPrice rebuild the expected labels and costs from the screen
 * lines and the game's own price tables, so each assertion compares the screen with values derived
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jam.Cards;
using Jam.Duel;
using Jam.Shop;
using Jam.UI;
using Xunit;

namespace Jam.Tests
{
    /// <summary>The shop between shadows: offers, prices, tooltips, buying, selling, seals and notes.</summary>
    public class ShopTests
    {
        // Eleven cards (all in view) always hold a play worth 15 (a pair, or a queen high), so 30
        // plays beat 450, and 2000 wax pays for them.
        static Play ToShop(Action<DuelController> tune = null, bool hints = false)
        {
            var g = new Play(d =>
            {
                d.handSize = 11; d.maxPlays = 30; d.maxDiscards = 10;
                d.startWax = d.maxWax = 2000; d.legendaryChance = 0;
                // The tune delegate runs after these defaults, so a caller's setting (such as
                // maxWax = 27) replaces them.
                tune?.Invoke(d);
            }, 0.1f, hints: hints).Begin();
            // With hints on, this waits for the shop lesson's text rather than the continue
            // button.
            Win(g, hints ? "Лавка" : "(continueButton)");
            return g;
        }

        static void Win(Play g, string shop)
        {
            // The second word of the target text is read as the score to beat; RemoveEmptyEntries
            // keeps runs of spaces from producing empty words.
            int target = int.Parse(g.Text("targetText").Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
            // The cap of 30 matches maxPlays, and the loop stops as soon as the score reaches the
            // target.
            for (int i = 0; i < 30 && g.Score() < target; i++) g.PlayBest();
            Assert.True(g.WaitFor(shop, 10));
        }

        // Offers are random per shop: new games until one shows what the test needs.
        static Play ToShopWith(Func<Play, bool> ok)
        {
            var g = ToShop();
            // After 30 tries the last game is returned even if the check still fails, and the
            // test's later assertions then fail.
            for (int i = 0; i < 30 && !ok(g); i++) g = ToShop();
            return g;
        }

        // Five cards at a time go until the hand holds what is needed: 11 + 9 × 5 cards cover the deck.
        static void DiscardUntil(Play g, Func<List<Card>, bool> ok)
        {
            // The check runs before each discard, so a hand that already qualifies costs no
            // discards; each round waits 1.5 s for the redeal.
            for (int i = 0; i < 10 && !ok(g.Hand()); i++)
            {
                g.Choose(g.Hand().Take(5));
                g.Do("click discardButton", "wait 1.5");
            }
        }

        /// <summary>
        /// Leaves the shop and blocks until the next shadow's choose prompt is shown.
        /// </summary>
        static void Next(Play g) { g.Do("click continueButton"); Assert.True(g.WaitFor("Выбери до")); }

        /// <summary>
        /// Bracketed screen lines are clickable objects; cards and the candle are dropped and the
        /// brackets stripped, so "[Item Chess]" becomes "Item Chess", and an empty kind returns
        /// every offer.
        /// </summary>
        static List<string> Offers(Play g, string kind = "") =>
            g.Screen.Split('\n').Where(l => l.StartsWith("[" + kind) && !l.StartsWith("[Card") && l != "[Candle]").Select(l => l[1..^1]).ToList();

        /// <summary>
        /// Seals and notes have one shared price each; for items the text after "Item " is parsed
        /// as an ItemId, so "Item Nerdosaur" gives ItemId.Nerdosaur.
        /// </summary>
        static int Price(string offer) => offer.StartsWith("Seal") ? Seals.Price : offer.StartsWith("Note") ? Notes.Price
            : Items.Get(Enum.Parse<ItemId>(offer[5..])).price;

        /// <summary>
        /// Half the price, rounded down, but never below 5: a price of 45 sells for 22 and a price
        /// of 8 sells for 5.
        /// </summary>
        static int SellPrice(string item) => Math.Max(5, Price(item) / 2);

        // The preview "Пара   24 × 2 = 48" as (chips, mult).
        static (int chips, int mult) Preview(Play g) =>
            g.Text("preview").Split("   ")[1].Split(" = ")[0].Split(" × ").Select(int.Parse).ToArray() is var n ? (n[0], n[1]) : default;

        /// <summary>
        /// A card counts as sealed when any CardView showing it has a child transform named "Seal".
        /// </summary>
        static bool Sealed(Card c) => UnityEngine.Object.FindObjectsByType<CardView>(UnityEngine.FindObjectsSortMode.None)
            .Any(v => v.card.Equals(c) && v.GetComponentsInChildren<UnityEngine.Transform>().Any(t => t.name == "Seal"));

        [Fact]
        public void ShopSellsItemsThatCountInLaterPlays()
        {
            // legendaryChance = 1 makes the third item slot the legendary, and hints are on so the
            // shop lesson can be dismissed first.
            var g = ToShop(d => d.legendaryChance = 1f, hints: true);
            g.Do("wait 0.5", "click okButton", "wait 1");
            Assert.False(TutorialUI.Enabled);
            // Three items, the legendary in the last place, then the seal and the note, each priced.
            var offers = Offers(g);
            Assert.Matches("^Item [^,]+,Item [^,]+,Item Nerdosaur,Seal [^,]+,Note [^,]+$", string.Join(",", offers));
            // The price labels follow offer order, so priceLabels0 to priceLabels4 pair with
            // offers[0] to offers[4].
            for (int i = 0; i < 5; i++) Assert.Equal(Price(offers[i]) + " воска", g.Text("priceLabels" + i));

            g.Do("hover Item Nerdosaur", "wait 0.1");
            Assert.Equal("Легендарный Нердозавр", g.Text("tooltipTitle"));
            Assert.EndsWith("ЛКМ — купить за 45 воска", g.Text("tooltipBody"));
            int wax = g.Wax();
            g.Do("click Item Nerdosaur", "wait 1");
            Assert.Equal(wax - 45, g.Wax());
            Assert.Contains("Предметы 1/5", g.Text("resourcesText"));

            // Another item bought, then sold for half its price; a double click sells it once.
            var other = offers[0];
            g.Do("click " + other, "wait 1", "hover " + other, "wait 0.1");
            Assert.EndsWith($"ЛКМ — продать за {SellPrice(other)} воска", g.Text("tooltipBody"));
            // The two clicks come 0.1 s apart; the wax sum and the 1/5 count below show the item
            // was sold once and not bought back.
            g.Do("click " + other, "wait 0.1", "click " + other, "wait 1");
            Assert.Equal(wax - 45 - Price(other) + SellPrice(other), g.Wax());
            Assert.Contains("Предметы 1/5", g.Text("resourcesText"));

            // In play an owned item tells what it does, and a click doesn't sell it.
            Next(g);
            wax = g.Wax();
            // The item is hovered and then clicked during play, and the unchanged wax shows it was
            // not sold.
            g.Do("hover Item Nerdosaur", "click", "wait 0.5");
            Assert.DoesNotContain("ЛКМ", g.Text("tooltipBody"));
            Assert.Equal(wax, g.Wax());
            var best = PokerHands.Ranked(g.Hand(), 5)[0].cards;
            g.Choose(best);
            var (chips, mult) = Preview(g);
            g.Do("click playButton");
            g.WaitFor("Выбери до", 15f);
            // The Nerdosaur's effect as this assertion expects it: an odd rank sum multiplies the
            // score by 4, otherwise 100 is added, so chips 24 × mult 2 gives 192 or 148.
            Assert.Equal(best.Sum(c => c.rank) % 2 == 1 ? chips * mult * 4 : chips * mult + 100, g.Score());
        }

        [Fact]
        public void FiveItemsLeaveNoRoomUntilOneIsSold()
        {
            var g = ToShop(hints: true);
            g.Do("wait 0.5", "click okButton", "wait 1");
            // All three items from the first shop are bought, filling three of the five slots.
            var owned = Offers(g, "Item");
            foreach (var it in owned) g.Do("click " + it, "wait 1");
            Assert.Contains("Предметы 3/5", g.Text("resourcesText"));
            Next(g);
            // The shop lesson does not return, so the continue button is the sign for the second
            // shop.
            Win(g, "(continueButton)");
            Assert.Null(g.Text("title")); // the lesson showed once
            // Names already owned are excluded, so the clicks below buy new items.
            var offers = Offers(g, "Item").Except(owned).ToList();
            g.Do("click " + offers[0], "wait 1", "click " + offers[1], "wait 1", "hover " + offers[2], "wait 0.1");
            Assert.Contains("Предметы 5/5", g.Text("resourcesText"));
            Assert.EndsWith("Нет места на столе — продай что-нибудь", g.Text("tooltipBody"));
            // With two of this shop's items bought, the remaining item's price is in the first
            // label.
            Assert.Equal(Price(offers[2]) + " воска", g.Text("priceLabels0"));
            int wax = g.Wax();
            g.Do("click " + offers[2], "wait 1");
            // A click with all five slots taken buys nothing.
            Assert.Equal(wax, g.Wax());
            // Selling one owned item frees a slot, so the same click now buys, and the count stays
            // 5/5.
            g.Do("click " + owned[0], "wait 1", "click " + offers[2], "wait 1");
            Assert.Equal(wax + SellPrice(owned[0]) - Price(offers[2]), g.Wax());
            Assert.Contains("Предметы 5/5", g.Text("resourcesText"));
        }

        [Fact]
        public void PurchaseMustLeaveWaxForAOneCardPlay()
        {
            // The win refills the candle up to 27; a one-card play costs 12.
            var g = ToShop(d => { d.maxWax = 27; d.legendaryChance = 1f; });
            Assert.Equal(27, g.Wax());
            foreach (var o in Offers(g))
            {
                int p = Price(o);
                g.Do("hover " + o, "wait 0.1");
                // A purchase is offered only if 27 − p ≥ 12, the cost of a one-card play (8 + 4 ×
                // 1).
                Assert.EndsWith(27 - p >= 12 ? $"ЛКМ — купить за {p} воска" : $"Нужно {p} воска (и чтобы осталось на ход)", g.Text("tooltipBody"));
            }
            g.Do("click Item Nerdosaur", "wait 1");
            // At 45 the legendary exceeds 27, so the click spends nothing.
            Assert.Equal(27, g.Wax());

            // The seal leaves exactly 12; then the note can't be had.
            g.Do("click " + Offers(g, "Seal")[0], "wait 2");
            // The debug pick chooses the first card for the seal, so no card has to be clicked.
            g.Duel.DebugSealPick = 0;
            Assert.True(g.WaitFor("(continueButton)"));
            // 27 − 12 = 15 is what the seal cost; the note then needs 12 and would leave 0, under
            // a play's 12.
            Assert.Equal(12, g.Wax());
            var note = Offers(g, "Note")[0];
            g.Do("hover " + note, "wait 0.1");
            Assert.EndsWith("Нужно 12 воска (и чтобы осталось на ход)", g.Text("tooltipBody"));
            g.Do("click " + note, "wait 1");
            Assert.Equal(12, g.Wax());
            // An offer that can't be bought stays on the screen.
            Assert.Contains("[" + note + "]", g.Screen);
        }

        [Theory]
        [InlineData(SealType.Red)]
        [InlineData(SealType.Gold)]
        [InlineData(SealType.Black)]
        public void SealPaysWhenItsCardScores(SealType seal)
        {
            var g = ToShopWith(p => p.Shows($"[Seal {seal}]"));
            g.Do($"click Seal {seal}", "wait 2");
            var five = g.Hand();
            // Buying a seal deals a pick of five cards; the middle one gets the seal.
            Assert.Equal(5, five.Count);
            var card = five[2];
            g.Do("click Card " + card, "wait 0.1");
            Assert.True(Sealed(card));
            Assert.True(g.WaitFor("(continueButton)"));

            Next(g);
            // The sealed card must come back into the hand, and it keeps its seal after the
            // reshuffle.
            DiscardUntil(g, h => h.Contains(card));
            Assert.True(Sealed(card));
            g.Choose(new[] { card });
            var (chips, mult) = Preview(g);
            int wax = g.Wax();
            g.Do("click playButton");
            g.WaitFor("Выбери до", 15f);
            // Expected per seal: Red gives chips + 15, Gold raises mult by 2 (chips 15, mult 1 →
            // 45), and Black leaves the score unchanged.
            Assert.Equal(seal == SealType.Red ? chips + 15 : seal == SealType.Gold ? chips * (mult + 2) : chips * mult, g.Score());
            // A one-card play costs 12 wax, and a Black seal gives 5 of it back.
            Assert.Equal(wax - 12 + (seal == SealType.Black ? 5 : 0), g.Wax());
        }

        [Fact]
        public void NoteRaisesItsHandLevel()
        {
            // Hands that eleven cards and some discards surely hold.
            HandType[] easy = { HandType.HighCard, HandType.Pair, HandType.TwoPair };
            var g = ToShopWith(p => easy.Any(h => p.Shows($"[Note {h}]")));
            var type = easy.First(h => g.Shows($"[Note {h}]"));
            int wax = g.Wax();
            g.Do($"hover Note {type}", "wait 0.1");
            // The tooltip shows the level before and after the purchase.
            Assert.Contains("Сейчас: уровень 1 → 2", g.Text("tooltipBody"));
            g.Do($"click Note {type}", "click", "wait 1", "click combosButton");
            Assert.Equal(wax - 12, g.Wax());
            // The combos panel lists hands in the order of PokerHands.Reference, split by '/'.
            int row = Array.FindIndex(PokerHands.Reference, r => r.type == type);
            var (bc, bm) = PokerHands.Base(type);
            Assert.Equal(PokerHands.Name(type) + "  ур.2", g.Text("combosNames").Split('/')[row].Trim());
            // Level 2 adds 15 chips and 1 mult to the base values.
            Assert.Equal($"{bc + 15} × {bm + 1}", g.Text("combosValues").Split('/')[row].Trim());

            g.Do("click combosButton");
            Next(g);
            DiscardUntil(g, h => PokerHands.Ranked(h, 4).Any(x => x.result.type == type));
            var (cards, r) = PokerHands.Ranked(g.Hand(), 4).First(x => x.result.type == type);
            g.Choose(cards);
            // The preview is the evaluator's plain result plus the level's 15 chips and 1 mult.
            Assert.Equal((r.Chips + 15, r.mult + 1), Preview(g));
        }

        [Fact]
        public void BlindShadowSilencesOwnedItems()
        {
            // Night 2's boss may be the blind shadow: shadow 5 is beaten, an item that always adds is bought,
            // then new games until that boss shows (bounded by time: runs are seeded from the clock).
            var always = new[] { "Item Cigarettes", "Item Chess", "Item AlarmClock" };
            // Runs are seeded from the clock, so the loop is bounded by 90 s instead of by a
            // number of tries.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 90)
            {
                // With startBlind = 4, the first win beats shadow 5 and the next shadow is night
                // 2's boss.
                var g = ToShop(d => d.startBlind = 4);
                var item = Offers(g, "Item").FirstOrDefault(always.Contains);
                if (item == null) continue;
                g.Do("click " + item, "wait 1");
                Next(g);
                // The rule text marks the blind shadow; any other boss means a new game.
                if (g.Text("ruleText") != "Твои вещи не работают") continue;
                var best = PokerHands.Ranked(g.Hand(), 5)[0];
                g.Choose(best.cards);
                g.Do("click playButton");
                Assert.True(g.WaitFor("Слепая тень: вещи молчат", 3));
                // A strong play may beat the boss outright, so either the next prompt or the
                // shadow's end is accepted.
                Assert.True(g.WaitFor("Выбери до", 15) || g.Shows("Тень рассеялась"));
                // The score equals the evaluator's plain score, so the owned item added nothing.
                Assert.Equal(best.result.Score, g.Score());
                return;
            }
            Assert.Fail("the blind shadow never came");
        }
    }
}
