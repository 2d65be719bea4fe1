/*
 * Runs a card duel as one long coroutine: a run of shadows taken from Run, each played by dealing
 * a hand, waiting for play or discard requests from the UI, scoring the selected cards through
 * PokerHands, seals and owned items, and charging wax for every action. Between shadows, a shop
 * sells items, seals and hand-level notes for wax. Wax is the shared resource. Plays, discards and
 * purchases spend it, while wins, sales, seals and some items refund it up to maxWax. UI callbacks
 * only raise request flags, which the coroutines poll each frame, and _busy blocks new requests
 * while animations run. Losing a shadow, or clearing the last one, waits for a click and reloads
 * the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using Jam.Audio;
using Jam.Cards;
using Jam.Fx;
using Jam.Shop;
using Jam.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Jam.Duel
{
    public class DuelController : MonoBehaviour
    {
        [Header("Rules")]
        public int handSize = 8;
        /// <summary>
        /// Most cards that can be selected for one play. MaxPlay caps it at 4 under NarrowPlay.
        /// </summary>
        public int maxPlay = 5;

        [Header("Wax")]
        public int maxWax = 120;
        public int startWax = 120;
        /// <summary>
        /// Wax added when a shadow is banished, clamped to maxWax, so at 90 of 120 only 30 is
        /// actually gained.
        /// </summary>
        public int refillOnWin = 60;
        /// <summary>
        /// PlayCost is (playBase + perCard * cards) scaled by BurnRate. With these defaults a
        /// 5-card play costs 8 + 20 = 28, or 42 under OneHandLess.
        /// </summary>
        public int playBase = 8;
        public int perCard = 4;
        /// <summary>
        /// Base discard cost. DiscardCost makes it 0 with the PocketWatch item and triples it under
        /// CostlyDiscards.
        /// </summary>
        public int discardCost = 5;
        [Tooltip("Hard limits per shadow, on top of the wax cost (free discards can't be spammed).")]
        public int maxPlays = 5;
        /// <summary>
        /// Discards per shadow. PlayBlind sets it to 0 when the shadow forbids discards.
        /// </summary>
        public int maxDiscards = 5;

        /// <summary>
        /// Number of non-legendary items offered per shop. A legendary that rolls in takes the last
        /// of these places once the list is full.
        /// </summary>
        public int shopItemOffers = 3;
        // Sealed cards live on the deck (by card identity), not on the view: rebuilding a
        // back-row shot must not lose a seal you just paid wax for.
        readonly Dictionary<int, SealType> _seals = new Dictionary<int, SealType>();
        /// <summary>
        /// Level per hand type, raised by buying notes and never reset during a run. A missing key
        /// means level 0. Eval and FillCombos add level * Notes.ChipsPerLevel chips and level mult,
        /// and the UI shows level + 1.
        /// </summary>
        readonly Dictionary<HandType, int> _levels = new Dictionary<HandType, int>();
        /// <summary>
        /// Set by PlayBlind just before it reports a loss, and shown by Lose.
        /// </summary>
        string _loseReason = "Воск кончился";

        [Header("Refs")]
        public CardDatabase database;
        public PlayerHandView playerHand;
        public Transform deckPoint;
        public Transform playRow;
        public CandleFlicker candle;
        public CandleBurn candleBurn;
        public DuelUI ui;
        public CameraParallax view;
        public ShadowCreature shadow;
        public Volume volume;
        public ItemCatalog itemCatalog;
        /// <summary>
        /// Offer positions. Lay clamps the index, so offers beyond the last slot share that slot.
        /// </summary>
        public Transform[] shopSlots;
        /// <summary>
        /// Its length is the limit on owned items. Buy puts a new item at index _owned.Count, and
        /// Sell re-packs items onto slots by their list index.
        /// </summary>
        public Transform[] ownedSlots;
        public Light shopLight;
        public MainMenu menu;
        public TutorialUI tutorial;
        public CanvasGroup hud;

        Deck _deck;
        /// <summary>
        /// The current shadow. Its single rule drives BurnRate, Rule, HandSize, MaxPlay and the
        /// silencing checks.
        /// </summary>
        Blind _blind;
        int _blindIndex;
        int _score;
        int _wax;
        int _playsLeft;
        int _discardsLeft;

        /// <summary>
        /// Set by Buy for a seal. The ShopPhase loop consumes it right after PickItems and runs
        /// ChooseCardForSeal with _pendingSealType.
        /// </summary>
        bool _sealPending;
        SealType _pendingSealType;
        /// <summary>
        /// Owned items in slot order. Index i sits on ownedSlots[i].
        /// </summary>
        readonly List<TableItem> _owned = new List<TableItem>();
        /// <summary>
        /// Offers still on the table. Its indices also select the price labels in ShopPhase, and
        /// Buy removes an item from it.
        /// </summary>
        readonly List<TableItem> _forSale = new List<TableItem>();
        [Tooltip("Start from this shadow (0..8), for testing.")]
        public int startBlind;
        /// <summary>
        /// Chance, rolled separately for each legendary item not yet owned, that it appears in a
        /// shop.
        /// </summary>
        public float legendaryChance = 0.3f;
        /// <summary>
        /// When set to a valid index while a seal target is being chosen, that card is taken
        /// without a click. It is reset to -1 at the start of every choice.
        /// </summary>
        [NonSerialized] public int DebugSealPick = -1;
        /// <summary>
        /// The request flags are raised by button callbacks and cleared by PlayBlind. _busy is held
        /// during scoring and discards so the callbacks ignore clicks.
        /// </summary>
        bool _playRequested, _discardRequested, _busy;

        bool _continueRequested;
        /// <summary>
        /// The item that last got Hover(true), kept so hover is toggled only when the target
        /// changes.
        /// </summary>
        TableItem _hoverItem;
        Camera _cam;
        Vignette _vignette;
        ColorAdjustments _color;
        /// <summary>
        /// Captured once in Start from the volume profile. They are the neutral values that
        /// UpdateDanger and WinRun offset from.
        /// </summary>
        float _baseVignette, _baseSat, _baseExposure;
        /// <summary>
        /// The last scored hand type, used only under NoRepeat and cleared at the start of each
        /// shadow.
        /// </summary>
        HandType? _lastType;
        /// <summary>
        /// Zero-based count of plays in the current shadow, handed to items through PlayContext
        /// before being incremented.
        /// </summary>
        int _playIndex;
        /// <summary>
        /// Discards since the previous play, also passed to items and reset after every play.
        /// </summary>
        int _discardsSinceLastPlay;

        /// <summary>
        /// Wires the UI events and starts the run. TryGet leaves _vignette or _color null when the
        /// profile lacks that override, and later code checks for that.
        /// </summary>
        void Start()
        {
            if (volume != null)
            {
                var p = volume.profile;
                if (p.TryGet(out _vignette)) _baseVignette = _vignette.intensity.value;
                if (p.TryGet(out _color)) { _baseSat = _color.saturation.value; _baseExposure = _color.postExposure.value; }
            }
            // Only raises a flag. PlayBlind's wait loop acts on it, so a click during scoring
            // (_busy) or with nothing selected is dropped.
            ui.PlayClicked += () => { if (!_busy && playerHand.selected.Count > 0) _playRequested = true; };
            ui.DiscardClicked += () => { if (!_busy && CanDiscard) _discardRequested = true; };
            ui.ContinueClicked += () => _continueRequested = true;
            // Toggles the combos panel, refilling it on each open so it shows current hand levels.
            ui.CombosClicked += () =>
            {
                if (ui.CombosOpen) { ui.ShowCombos(false); return; }
                FillCombos();
                ui.ShowCombos(true);
            };
            // Any change of selection re-evaluates the hand preview and the enabled state of the
            // buttons.
            playerHand.SelectionChanged += RefreshPreview;
            playerHand.maxSelected = maxPlay;
            StartCoroutine(RunLoop());
        }

        // ----- run state -----

        float BurnRate => _blind.rule == BossRule.OneHandLess ? 1.5f : 1f;

        /// <summary>
        /// Linear scan of the owned items. Returns true if any of them has this id.
        /// </summary>
        bool Has(ItemId id)
        {
            foreach (var it in _owned) if (it.id == id) return true;
            return false;
        }

        /// <summary>
        /// Card count is floored at 1. Example: 3 cards gives round((8 + 12) * 1) = 20, or 30 under
        /// OneHandLess.
        /// </summary>
        int PlayCost(int cards) => Mathf.RoundToInt((playBase + perCard * Mathf.Max(1, cards)) * BurnRate);
        /// <summary>
        /// The CostlyDiscards factor applies only when that is the shadow's rule, and then BurnRate
        /// is 1, so the default discard becomes 15.
        /// </summary>
        int DiscardCost => Has(ItemId.PocketWatch)
            ? 0
            : Mathf.RoundToInt(discardCost * BurnRate * (Rule(BossRule.CostlyDiscards) ? 3 : 1));

        bool Rule(BossRule r) => _blind.rule == r;
        int HandSize => handSize - (Rule(BossRule.SmallHand) ? 2 : 0);
        int MaxPlay => Rule(BossRule.NarrowPlay) ? Mathf.Min(4, maxPlay) : maxPlay;
        bool DiscardsLocked => _blind.rule == BossRule.NoDiscards;

        /// <summary>
        /// A discard needs a selection, discards left, cards in the deck to replace what is
        /// dropped, and enough wax afterwards for a one-card play. With defaults that means at
        /// least 5 + 12 = 17 wax.
        /// </summary>
        bool CanDiscard =>
            playerHand.selected.Count > 0 && !DiscardsLocked && _discardsLeft > 0 &&
            _deck.Count > 0 && _wax - DiscardCost >= PlayCost(1);

        /// <summary>
        /// Unlike CanDiscard, this only needs enough wax for the play itself, not a reserve after
        /// it.
        /// </summary>
        bool CanPlay => playerHand.selected.Count > 0 && _playsLeft > 0
                        && _wax >= PlayCost(playerHand.selected.Count);

        /// <summary>
        /// Card identity independent of its view: suit * 100 + rank, for example suit 2 rank 12
        /// gives 212. Ranks stay below 100, so keys don't collide, and seals survive re-dealing.
        /// </summary>
        static int Key(Card c) => (int)c.suit * 100 + c.rank;

        /// <summary>
        /// Zero for hand types never levelled.
        /// </summary>
        int Level(HandType t) => _levels.TryGetValue(t, out var l) ? l : 0;

        /// <summary>
        /// Evaluates the poker hand, then adds the purchased level on top: each level adds
        /// Notes.ChipsPerLevel base chips and 1 mult.
        /// </summary>
        HandResult Eval(IReadOnlyList<Card> cards)
        {
            var r = PokerHands.Evaluate(cards);
            int lvl = Level(r.type);
            r.baseChips += lvl * Notes.ChipsPerLevel;
            r.mult += lvl;
            return r;
        }

        // ----- phases -----

        IEnumerator RunLoop()
        {
            // The deck and the run generator are both seeded from the tick count, the run with a
            // differently mixed seed.
            _deck = new Deck(Environment.TickCount);
            Run.NewRun(new System.Random(Environment.TickCount ^ 0x5F3759DF));
            _wax = startWax;
            ui.ShowControls(false);
            UpdateResources();
            // Shadow and HUD stay hidden until the menu has finished.
            if (shadow != null) shadow.SetOpacity(0);
            if (hud != null) hud.alpha = 0;

            // The menu is given LightCandle to play itself. Without a menu the candle is simply
            // marked lit.
            if (menu != null)
                yield return menu.Run(candle, LightCandle);
            else
                candle.lit = 1f;

            // Lights the candle here if the menu finished without doing so.
            if (candle.lit < 0.99f) yield return LightCandle();

            if (hud != null)
                DOTween.To(() => hud.alpha, x => hud.alpha = x, 1f, 0.8f).SetTarget(hud);
            yield return new WaitForSeconds(0.5f);

            // Each pass plays one shadow. Losing any shadow ends the loop, and clearing the last
            // one ends the run with a win.
            _blindIndex = Mathf.Clamp(startBlind, 0, Run.Count - 1);
            while (_blindIndex < Run.Count)
            {
                _blind = Run.Get(_blindIndex);
                bool won = false;
                // The coroutine cannot return a value, so the outcome comes back through this
                // callback.
                yield return PlayBlind(r => won = r);
                if (!won) { yield return Lose(); yield break; }

                // No shop follows the final shadow.
                if (_blindIndex < Run.Count - 1)
                    yield return ShopPhase();

                _blindIndex++;
            }
            yield return WinRun();
        }

        /// <summary>
        /// Plays one shadow until its score reaches the target or wax, plays or cards run out. The
        /// result is reported through the callback.
        /// </summary>
        IEnumerator PlayBlind(Action<bool> result)
        {
            // Per-shadow counters reset here. Seals and hand levels are kept for the whole run.
            _score = 0;
            _playsLeft = Rule(BossRule.FewerPlays) ? Mathf.Min(3, maxPlays) : maxPlays;
            _lastType = null;
            playerHand.maxSelected = MaxPlay;
            _playIndex = 0;
            _discardsSinceLastPlay = 0;
            _discardsLeft = DiscardsLocked ? 0 : maxDiscards;
            // Reset for every shadow, so each shadow starts from the deck again.
            _deck.Reset();
            // A suit icon is passed only when the rule silences a suit.
            ui.SetRun(_blind, _blind.rule == BossRule.SuitSilenced ? database.suitIcons[(int)_blind.silencedSuit] : null);
            ui.SetTarget(0, _blind.target, false);
            UpdateResources();
            UpdateDanger();
            candle.lit = 1f;
            UpdateCandle(0.8f);
            // The shadow's entrance is awaited before the banner and the deal.
            if (shadow != null) yield return shadow.Appear(_blind.IsBoss);
            string banner = _blind.IsBoss
                ? $"{_blind.name}\n<size=30>{_blind.RuleText}</size>"
                : $"Тень ждёт  {_blind.target}";
            ui.Message(banner, _blind.IsBoss ? 2.2f : 1.4f);
            GameAudio.I?.Shuffle();
            yield return new WaitForSeconds(0.6f);
            yield return Deal();
            yield return FirstHandTutorial();

            while (true)
            {
                // Forced outcomes: wax can't pay for a hand, the deck is empty, or no plays left.
                if (playerHand.cards.Count == 0) { _loseReason = "Кончились карты"; result(false); yield break; }

                // Clears requests raised while dealing or scoring, so they don't trigger a play or
                // discard straight away.
                _playRequested = _discardRequested = false;
                playerHand.interactable = true;
                ui.ShowControls(true);
                RefreshPreview();
                // Waits a frame at a time for a play. Meanwhile, items show tooltips but can't be
                // bought, and discard requests are served inline.
                while (!_playRequested)
                {
                    PickItems(false);
                    // Refreshes after the discard because the selection is empty and the wax has
                    // changed.
                    if (_discardRequested) { _discardRequested = false; yield return Discard(); RefreshPreview(); }
                    yield return null;
                }

                playerHand.interactable = false;
                ui.ShowControls(false);
                ui.HideTooltip();
                ui.preview.text = "";
                // Blocks button callbacks for the whole scoring animation.
                _busy = true;
                yield return PlayHand();
                _busy = false;

                // The win is checked first, so a play that reaches the target wins even if it
                // leaves the candle unable to pay for another play.
                if (_score >= _blind.target) { yield return BanishShadow(); result(true); yield break; }
                if (_wax < PlayCost(1) || _playsLeft <= 0 || (playerHand.cards.Count == 0 && _deck.Count == 0))
                {
                    // When several causes hold, wax is named before plays, and plays before cards.
                    _loseReason = _wax < PlayCost(1) ? "Воск кончился" : _playsLeft <= 0 ? "Ходы кончились" : "Кончились карты";
                    result(false); yield break;
                }

                // Refills the hand before the next decision.
                yield return Deal();
            }
        }

        IEnumerator PlayHand()
        {
            // Copies the selection, because Remove and Clear change the hand's collections.
            var views = playerHand.selected.ToList();
            var played = views.Select(v => v.card).ToList();
            foreach (var v in views) playerHand.Remove(v);
            playerHand.selected.Clear();
            playerHand.Layout(0.25f);
            // Wax is paid before scoring. The PlayContext later sees this reduced amount plus any
            // seal refunds.
            _wax -= PlayCost(played.Count);
            _playsLeft--;
            UpdateResources();
            UpdateCandle(1.2f);

            yield return Lean(true);
            yield return PlaceRow(views, playRow);

            // Scoring list minus silenced cards. This filtered list is what items receive.
            HandResult res = Eval(played);
            var scoring = res.scoring.Where(Counts).ToList();
            int chips = res.baseChips;
            int mult = res.mult;
            ui.Calc(res.Name, chips, mult);
            yield return new WaitForSeconds(0.45f);

            // Cards light up one by one; sealed cards pay out their bonus as they score.
            int scoreTick = 0;
            // Walks cards in played order, lighting only those the evaluator counts as scoring.
            foreach (var v in views)
            {
                if (!res.scoring.Contains(v.card)) continue;
                // A silenced scoring card only shakes and smokes: no chips and no seal effect.
                if (Silenced(v.card))
                {
                    v.transform.DOShakePosition(0.3f, 0.004f, 20, 90, false, true).SetTarget(v.transform);
                    FxManager.I?.Smoke(v.transform.position, 2, 0.04f, Vector3.up * 0.05f, 0.5f);
                    yield return new WaitForSeconds(0.25f);
                    continue; // silenced card added nothing: no chips, no seal payout
                }
                chips += PokerHands.CardChips(v.card);
                // A Red seal adds 15 chips, a Gold seal adds 2 mult, and any other seal refunds 5
                // wax up to maxWax.
                if (_seals.TryGetValue(Key(v.card), out var seal))
                {
                    if (seal == SealType.Red) chips += 15;
                    else if (seal == SealType.Gold) mult += 2;
                    else { _wax = Mathf.Min(maxWax, _wax + 5); UpdateResources(); UpdateCandle(0.5f); }
                }
                // The tick index rises with each scoring step, and the item loop carries it on.
                GameAudio.I?.Tick(scoreTick++, v.transform.position);
                v.transform.DOPunchPosition(Vector3.up * 0.015f, 0.35f, 4, 0.5f).SetTarget(v.transform);
                v.SetTint(CardView.ScoringTint);
                FxManager.I?.Embers(v.transform.position + Vector3.up * 0.01f, 9, 0.24f, 0.03f);
                ui.Calc(res.Name, chips, mult);
                yield return new WaitForSeconds(0.28f);
            }

            // Wax items: each one fires, playing or holding the candle.
            float multF = mult;
            int scoreAdd = 0;
            // playIndex is read before the increment, so the first play of a shadow reports 0.
            var ctx = new PlayContext
            {
                type = res.type, scoring = scoring, cardsPlayed = played.Count,
                waxAfterPay = _wax, played = played, playIndex = _playIndex,
                discardsSinceLastPlay = _discardsSinceLastPlay, ownedCount = _owned.Count,
            };
            _playIndex++;
            _discardsSinceLastPlay = 0;

            // ItemsAsleep only shows that items are silenced. The loop below then runs over an
            // empty list.
            if (Rule(BossRule.ItemsAsleep) && _owned.Count > 0)
            {
                ui.Message("Слепая тень: вещи молчат", 1.2f);
                foreach (var it in _owned)
                    it.transform.DOShakePosition(0.3f, 0.004f, 20, 90, false, true).SetTarget(it.transform);
                yield return new WaitForSeconds(0.4f);
            }
            foreach (var it in Rule(BossRule.ItemsAsleep) ? new List<TableItem>() : _owned)
            {
                var eff = Items.Apply(it.id, ctx);
                // Items with no effect neither pulse nor count toward the tick sound.
                if (!eff.Any) continue;
                chips += eff.addChips;
                // Each item adds first, then multiplies. Example: mult 4, addMult 2, mulMult 1.5
                // gives 9.
                multF = (multF + eff.addMult) * eff.mulMult;
                scoreAdd += eff.addScore;
                if (eff.refundWax > 0)
                {
                    _wax = Mathf.Min(maxWax, _wax + eff.refundWax);
                    UpdateResources();
                    UpdateCandle(0.6f);
                }
                it.Pulse();
                // Nerdosaur shows what it saw.
                if (it.id == ItemId.Nerdosaur)
                {
                    int n = Items.NerdSum(played);
                    ui.Message(n % 2 == 1
                        ? $"<color=#c58cff>Нердозавр:</color> {n} — нечётное! ×4 множитель"
                        : $"<color=#c58cff>Нердозавр:</color> {n} — чётное! +100 очков", 1.6f);
                    it.transform.DOPunchRotation(new Vector3(0, 25, 0), 0.5f, 6, 0.5f);
                }
                GameAudio.I?.Tick(scoreTick++, it.transform.position);
                FxManager.I?.Embers(it.transform.position + Vector3.up * 0.06f, 8, 0.22f, 0.03f);
                ui.Calc(res.Name, chips, Mathf.RoundToInt(multF));
                yield return new WaitForSeconds(0.32f);
            }

            // The veil eats half the multiplier (after item bonuses).
            mult = Mathf.Max(1, Mathf.RoundToInt(multF));
            if (Rule(BossRule.MultHalved))
            {
                // Halving rounds up, so 5 becomes 3 and 1 stays 1.
                mult = Mathf.Max(1, Mathf.CeilToInt(mult / 2f));
                ui.Calc(res.Name, chips, mult);
                if (shadow != null) shadow.transform.DOPunchScale(Vector3.one * 0.05f, 0.4f, 4, 0.5f);
                yield return new WaitForSeconds(0.35f);
            }

            // scoreAdd is added after the chips-times-mult product, so no multiplier touches it.
            int gained = chips * mult + scoreAdd;

            // Capricious shadow: the same hand again is worth half.
            if (Rule(BossRule.NoRepeat))
            {
                if (_lastType == res.type) { gained /= 2; ui.Message($"Капризная тень: опять {res.Name}? Половина очков", 1.4f); }
                _lastType = res.type;
            }

            ui.CalcTotal(res.Name, chips, mult, scoreAdd);
            // Ember count is gained / 15, clamped to 6..40.
            FxManager.I?.Embers(FlamePos(candle), Mathf.Clamp(gained / 15, 6, 40), 0.4f, 0.02f);
            yield return new WaitForSeconds(0.5f);
            _score += gained;
            ui.SetTarget(_score, _blind.target, true);
            // tension & release
            float pressure = (float)gained / _blind.target;
            if (shadow != null) shadow.Flinch(Mathf.Lerp(0.4f, 2f, pressure * 2f));
            if (CameraBreath.I) CameraBreath.I.Shake(Mathf.Lerp(0.2f, 0.9f, pressure * 2f), 0.4f);
            GameAudio.I?.Gust(shadow != null
                ? shadow.transform.position + Vector3.up * 1.1f : FlamePos(candle), pressure > 0.35f);
            yield return new WaitForSeconds(1.0f);
            ui.ClearCalc();

            // Lean-back runs alongside clearing the row instead of before it.
            StartCoroutine(Lean(false));
            yield return ClearRow(views);
            // Only when not yet won, the shadow's pressure tracks missing wax: at 30 of 120 it is
            // 0.75.
            if (_score < _blind.target && shadow != null)
                shadow.SetPressure(1f - (float)_wax / maxWax);
            UpdateDanger();
        }

        /// <summary>
        /// Face ranks are 11 to 13, and the parity rules cover only ranks up to 10, so rank 14 is
        /// untouched by the three rank-based rules.
        /// </summary>
        bool Silenced(Card c) => _blind.rule switch
        {
            BossRule.SuitSilenced => c.suit == _blind.silencedSuit,
            BossRule.FacesSilenced => c.rank >= 11 && c.rank <= 13,
            BossRule.EvenSilenced => c.rank <= 10 && c.rank % 2 == 0,
            BossRule.OddSilenced => c.rank <= 10 && c.rank % 2 == 1,
            _ => false,
        };
        /// <summary>
        /// Predicate form, used to filter scoring lists.
        /// </summary>
        bool Counts(Card c) => !Silenced(c);

        /// <summary>
        /// Refills wax, shows the gain actually applied, dissolves the shadow, and sweeps the
        /// remaining hand back to the deck.
        /// </summary>
        IEnumerator BanishShadow()
        {
            // Kept so the message shows the gain after the cap, not refillOnWin itself.
            int before = _wax;
            _wax = Mathf.Min(maxWax, _wax + refillOnWin);
            ui.Message($"Тень рассеялась\n<size=30>свеча оплывает новым воском  +{_wax - before}</size>", 1.8f);
            GameAudio.I?.Sting(true);
            UpdateResources();
            UpdateCandle(1.6f);
            DOTween.To(() => candle.strength, x => candle.strength = x, 1f, 1.6f).SetTarget(candle);
            if (shadow != null) yield return shadow.Dissolve();

            // Iterates a copy because Remove changes the hand.
            foreach (var c in playerHand.cards.ToList())
            {
                playerHand.Remove(c);
                // Detached so that hand layout no longer moves the card during its flight.
                c.transform.SetParent(null, true);
                c.transform.DOKill();
                c.transform.DOMove(deckPoint.position + Vector3.up * 0.03f, 0.4f).SetEase(Ease.InCubic);
                c.transform.DORotateQuaternion(deckPoint.rotation, 0.4f);
                Destroy(c.gameObject, 0.45f);
            }
            GameAudio.I?.CardFan();
            yield return new WaitForSeconds(0.8f);
            // An extra message, only when the blind's index is 3 and its night is below 5.
            if (_blind.index == 3 && _blind.night < 5)
            {
                ui.Message($"Ночь {_blind.night} позади", 1.6f);
                yield return new WaitForSeconds(2.2f);
            }
        }

        /// <summary>
        /// Shows the reason and score, puts out the candle, darkens the scene, then restarts the
        /// scene on a click.
        /// </summary>
        IEnumerator Lose()
        {
            ui.preview.text = "";
            ui.Message($"{_loseReason}\n<size=30>{_score} из {_blind.target}</size>", 2.5f);
            yield return Extinguish(candle);
            GameAudio.I?.Sting(false);
            if (shadow != null) StartCoroutine(shadow.Loom());
            FadeWorld(0.15f, 2.5f);
            yield return new WaitForSeconds(2.8f);
            ui.Message("Тьма забрала тебя\n\n<size=26>ЛКМ — начать заново</size>", 0);
            // Nothing after a loss continues the run. Restart reloads the scene.
            yield return WaitClick();
            Restart();
        }

        /// <summary>
        /// Final win: brightens exposure from its base and restarts the scene on a click.
        /// </summary>
        IEnumerator WinRun()
        {
            ui.Message("Рассвет.\nТы не дал ей погаснуть\n\n<size=26>ЛКМ — ещё одна ночь</size>", 0);
            if (_color != null)
                DOTween.To(() => _color.postExposure.value, x => _color.postExposure.value = x, _baseExposure + 0.6f, 4f);
            yield return WaitClick();
            Restart();
        }
        // ----- shop -----

        IEnumerator ShopPhase()
        {
            // Shop phase: lays out offers, polls buying and selling each frame until Continue,
            // then removes unsold offers.
            ui.Message("Из темноты на стол ложатся вещи…\n<size=28>каждая покупка укорачивает свечу</size>", 2.2f);
            yield return new WaitForSeconds(0.6f);

            // Random order of non-legendary items not yet owned, trimmed to shopItemOffers.
            var pool = Items.All.Where(d => !d.legendary && !Has(d.id)).OrderBy(_ => UnityEngine.Random.value).Take(shopItemOffers).ToList();
            // Each unowned legendary rolls on its own. If the pool is full it replaces the last
            // entry, so with 3 offers and two successful rolls only the second legendary stays.
            // When fewer offers exist, a legendary is just added.
            foreach (var d in Items.All.Where(d => d.legendary && !Has(d.id)))
                if (UnityEngine.Random.value < legendaryChance) { if (pool.Count >= shopItemOffers) pool.RemoveAt(pool.Count - 1); pool.Add(d); }
            // One random seal type (0 to 2) and one random note always follow the items, taking
            // the next slot indices.
            int i = 0;
            foreach (var d in pool) Lay(TableItem.Spawn(itemCatalog, d.id, Vector3.zero, 0f), i++);
            Lay(TableItem.SpawnSeal(itemCatalog, (SealType)UnityEngine.Random.Range(0, 3), Vector3.zero, 0f), i++);
            Lay(TableItem.SpawnNote(itemCatalog, Notes.Pool[UnityEngine.Random.Range(0, Notes.Pool.Length)], Vector3.zero, 0f), i++);

            if (shopLight != null)
            {
                shopLight.enabled = true;
                DOTween.To(() => 0f, x => { shopLight.intensity = x; }, 0.7f, 0.8f);
            }

            yield return new WaitForSeconds(0.9f);
            // The tutorial's lesson replaces the shop message.
            if (tutorial != null && TutorialUI.Enabled) ui.HideMessage(); // the lesson replaces it
            yield return Tutor("shop", "Лавка",
                "Перед следующим врагом можно купить вещи, которые помогут набирать очки.\n" +
                "• Наведи мышь на вещь — увидишь, что она делает и сколько стоит.\n" +
                "• Кликни по вещи, чтобы купить. Платишь <color=#a8520f><b>воском</b></color>, поэтому свеча станет короче.\n" +
                "• Купленные вещи встанут у свечи и будут помогать в каждом ходу. Ненужную вещь можно продать — просто кликни по ней.\n" +
                "Когда закончишь — нажми «Позвать следующую тень».\n" +
                "Не трать весь воск: следующую тень придётся побеждать тем, что останется в свече. Хорошее правило — не покупать ниже красной отметки на полосе воска.",
                new Vector2(0, 230), ui.waxPanel);
            if (tutorial != null) tutorial.MarkDone();

            // Cleared so a click made before the shop opened can't skip it.
            _continueRequested = false;
            ui.ShowShop(true);
            while (!_continueRequested)
            {
                // Shopping mode: a click buys an offer or sells an owned item.
                PickItems(true);
                // A bought seal pauses the shop to pick a card. Continue is cleared afterwards so
                // a click during the pick doesn't end the shop.
                if (_sealPending)
                {
                    _sealPending = false;
                    ui.ShowShop(false);
                    ui.ClearPriceLabels();
                    yield return ChooseCardForSeal(_pendingSealType);
                    ui.ShowShop(true);
                    _continueRequested = false;
                }
                // One label per offer index, placed above the offer's rest position. Labels with
                // no offer behind them are blanked.
                for (int i2 = 0; i2 < ui.priceLabels.Length; i2++)
                {
                    if (i2 < _forSale.Count && _forSale[i2] != null)
                    {
                        var it = _forSale[i2];
                        int p = Price(it);
                        bool roomNow = it.kind != OfferKind.Item || _owned.Count < ownedSlots.Length;
                        // Same rule as PickItems: after paying, the candle must still afford a
                        // one-card play. An item also needs a free owned slot.
                        bool canBuyNow = _wax - p >= PlayCost(1) && roomNow;
                        ui.SetPriceLabel(i2, $"<color={(canBuyNow ? "#f2a03d" : "#7a5a50")}>{p} воска</color>",
                            it.restPos + Vector3.up * 0.13f, Cam);
                    }
                    else
                        ui.SetPriceLabel(i2, "", Vector3.zero, Cam);
                }
                yield return null;
            }
            ui.ShowShop(false);

            // Fades the light to 0 and only then disables it.
            if (shopLight != null)
                DOTween.To(() => shopLight.intensity, x => { shopLight.intensity = x; }, 0f, 0.6f)
                    .OnComplete(() => shopLight.enabled = false);
            ui.HideTooltip();
            ui.ClearPriceLabels();
            // Unsold offers vanish. Bought ones are no longer in the list.
            foreach (var it in _forSale.Where(x => x != null))
            {
                FxManager.I?.Smoke(it.transform.position + Vector3.up * 0.03f, 3, 0.05f, Vector3.up * 0.05f, 0.5f);
                it.transform.DOKill();
                it.transform.DOScale(0f, 0.4f).SetEase(Ease.InBack);
                Destroy(it.gameObject, 0.45f);
            }
            // Cleared so the next shop starts empty.
            _forSale.Clear();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Drops an offer onto its slot from above with a bounce, staggered 0.12s per index, and
        /// registers it as for sale.
        /// </summary>
        void Lay(TableItem item, int slotIndex)
        {
            // Indices past the last slot are clamped to it.
            var slot = shopSlots[Mathf.Min(slotIndex, shopSlots.Length - 1)];
            item.transform.SetPositionAndRotation(slot.position + Vector3.up * 0.25f, slot.rotation);
            // restPos is the slot's position, not the raised spawn point. Price labels use it.
            item.restPos = slot.position;
            item.transform.DOMove(slot.position, 0.6f).SetEase(Ease.OutBounce).SetDelay(slotIndex * 0.12f);
            FxManager.I?.Smoke(slot.position + Vector3.up * 0.03f, 3, 0.06f, Vector3.up * 0.04f, 0.5f);
            _forSale.Add(item);
        }

        /// <summary>
        /// Seals and notes have fixed prices, and items take their definition's price.
        /// </summary>
        static int Price(TableItem it) => it.kind switch
        {
            OfferKind.Seal => Seals.Price,
            OfferKind.Note => Notes.Price,
            _ => it.Def.price,
        };

        /// <summary>
        /// Half the item's price, at least 5: a price of 7 sells for 5, and 30 sells for 15. Only
        /// items reach here, since notes and seals are consumed when bought.
        /// </summary>
        static int SellPrice(TableItem it) => Mathf.Max(5, it.Def.price / 2);

        string Title(TableItem it) => it.kind switch
        {
            OfferKind.Seal => Seals.Name(it.seal),
            OfferKind.Note => Notes.Name(it.hand),
            _ => it.Def.legendary ? $"<color=#c58cff>{it.Def.name}</color>" : it.Def.name,
        };

        /// <summary>
        /// The note description gets the internal level plus one, the same numbering FillCombos
        /// displays.
        /// </summary>
        string Desc(TableItem it) => it.kind switch
        {
            OfferKind.Seal => Seals.Desc(it.seal),
            OfferKind.Note => Notes.Desc(it.hand, Level(it.hand) + 1),
            _ => it.Def.legendary ? $"<color=#8a4fc9><i>Легендарная вещь: попадается редко</i></color>\n{it.Def.desc}" : it.Def.desc,
        };

        /// <summary>
        /// Offers five random unsealed cards built fresh, not the player's hand, and puts the seal
        /// on the card clicked.
        /// </summary>
        IEnumerator ChooseCardForSeal(SealType seal)
        {
            ui.Message($"{Seals.Name(seal)}\n<size=28>выбери карту, на которую капнет воск</size>", 0);
            // Every suit 0 to 3 and rank 2 to 14 whose key has no seal yet.
            var candidates = new List<Card>();
            for (int s = 0; s < 4; s++)
                for (int r = 2; r <= 14; r++)
                {
                    var c = new Card((Suit)s, r);
                    if (!_seals.ContainsKey(Key(c))) candidates.Add(c);
                }
            // Up to five random candidates. Fewer appear when fewer unsealed cards remain.
            var picks = candidates.OrderBy(_ => UnityEngine.Random.value).Take(5).ToList();
            List<CardView> views = new();
            foreach (var c in picks)
            {
                var v = CardView.Create(database, c);
                v.transform.SetPositionAndRotation(deckPoint.position, deckPoint.rotation);
                views.Add(v);
            }
            // Offers are hidden during the pick and restored at the end.
            foreach (var it in _forSale) if (it != null) it.gameObject.SetActive(false);

            yield return Lean(true);
            yield return PlaceRow(views, playRow);

            CardView chosen = null;
            DebugSealPick = -1;
            // Each frame the nearest raycast hit among these views is highlighted, and a click on
            // it chooses it.
            while (chosen == null)
            {
                var mp = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
                bool click = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
                CardView hover = null;
                float best = float.MaxValue;
                foreach (var h in Physics.RaycastAll(Cam.ScreenPointToRay(mp), 5f))
                {
                    var v = h.collider.GetComponent<CardView>();
                    if (v != null && views.Contains(v) && h.distance < best) { best = h.distance; hover = v; }
                }
                foreach (var v in views) v.SetTint(v == hover ? CardView.SelectedTint : CardView.TableTint);
                if (click && hover != null) chosen = hover;
                if (DebugSealPick >= 0 && DebugSealPick < views.Count) chosen = views[DebugSealPick];
                yield return null;
            }

            // Stored by card identity, so the seal shows on and scores with that card whenever it
            // is dealt later.
            _seals[Key(chosen.card)] = seal;
            chosen.SetSeal((int)seal);
            chosen.transform.DOPunchScale(Vector3.one * 0.15f, 0.4f, 6, 0.6f);
            FxManager.I?.Embers(chosen.transform.position + Vector3.up * 0.02f, 12, 0.25f, 0.02f);
            GameAudio.I?.Tick(2, chosen.transform.position);
            ui.Message($"{chosen.card} запечатана", 1.2f);
            yield return new WaitForSeconds(1.0f);
            StartCoroutine(Lean(false));
            yield return ClearRow(views);
            foreach (var it in _forSale) if (it != null) it.gameObject.SetActive(true);
        }

        /// <summary>
        /// Caches Camera.main on first use.
        /// </summary>
        Camera Cam => _cam != null ? _cam : _cam = Camera.main;

        /// <summary>
        /// Per-frame hover, tooltip and click handling for table items. In shopping mode a click
        /// buys an offer or sells an owned item; otherwise only tooltips show.
        /// </summary>
        void PickItems(bool shopping)
        {
            if (Cam == null) return;
            if (Mouse.current == null) return;
            var mp = Mouse.current.position.ReadValue();
            bool click = Mouse.current.leftButton.wasPressedThisFrame;

            TableItem hoverItem = null;
            float best = float.MaxValue;
            // Keeps the nearest relevant hit within 5 units.
            foreach (var h in Physics.RaycastAll(Cam.ScreenPointToRay(mp), 5f))
            {
                var it = h.collider.GetComponent<TableItem>();
                // A card nearer than an item blocks the item, so hovering over cards shows no item
                // tooltip. A bought note or a sold item is neither on offer nor owned while it flies
                // off, so it can't be bought or sold twice.
                if (h.collider.GetComponent<CardView>() != null && h.distance < best) { hoverItem = null; best = h.distance; }
                else if (it != null && (_forSale.Contains(it) || _owned.Contains(it)) && h.distance < best) { hoverItem = it; best = h.distance; }
            }
            // Hover state changes only when the target does.
            if (hoverItem != _hoverItem)
            {
                if (_hoverItem != null) _hoverItem.Hover(false);
                _hoverItem = hoverItem;
                if (hoverItem != null) hoverItem.Hover(true);
            }

            if (hoverItem == null) { ui.HideTooltip(); return; }
            string desc = Desc(hoverItem);
            // Offers show their price state. A purchase needs both room, for items only, and wax
            // left for a one-card play.
            if (!hoverItem.owned)
            {
                int p = Price(hoverItem);
                bool noRoom = hoverItem.kind == OfferKind.Item && _owned.Count >= ownedSlots.Length;
                bool canBuy = _wax - p >= PlayCost(1);
                desc += noRoom ? "\n<color=#d9614f>Нет места на столе — продай что-нибудь</color>"
                      : !canBuy ? $"\n<color=#d9614f>Нужно {p} воска (и чтобы осталось на ход)</color>"
                      : $"\n<color=#f2d29e>ЛКМ — купить за {p} воска</color>";
                if (shopping && click && !noRoom && canBuy) Buy(hoverItem);
            }
            else if (shopping)
            {
                desc += $"\n<color=#9fc3ff>ЛКМ — продать за {SellPrice(hoverItem)} воска</color>";
                // Returns early because Sell already hid the tooltip and the item is being
                // destroyed.
                if (click) { Sell(hoverItem); return; }
            }
            ui.ShowTooltip(Title(hoverItem), desc, mp);
        }

        /// <summary>
        /// Refunds the sell price (capped, so at full wax the sale adds nothing), destroys the
        /// item, and slides the rest onto consecutive slots.
        /// </summary>
        void Sell(TableItem item)
        {
            _wax = Mathf.Min(maxWax, _wax + SellPrice(item));
            _owned.Remove(item);
            FxManager.I?.Smoke(item.transform.position + Vector3.up * 0.03f, 4, 0.05f, Vector3.up * 0.05f, 0.6f);
            item.transform.DOKill();
            item.transform.DOScale(0f, 0.35f).SetEase(Ease.InBack);
            Destroy(item.gameObject, 0.4f);
            for (int i = 0; i < _owned.Count; i++) // re-pack so there's no gap on the counter
            {
                var it = _owned[i];
                it.restPos = ownedSlots[i].position;
                it.transform.DOKill();
                it.transform.DOMove(it.restPos, 0.4f).SetEase(Ease.OutCubic);
                it.transform.DORotate(ownedSlots[i].eulerAngles, 0.4f);
            }
            GameAudio.I?.CardFan();
            UpdateResources();
            UpdateCandle(0.8f);
            // Cleared because the hovered item is gone.
            _hoverItem = null;
            ui.HideTooltip();
        }

        /// <summary>
        /// Pays and removes the offer. Then a note levels its hand at once, a seal defers to
        /// ChooseCardForSeal through _sealPending, and an item moves to the next owned slot.
        /// </summary>
        void Buy(TableItem item)
        {
            int p = Price(item);
            _wax -= p;
            _forSale.Remove(item);
            UpdateResources();
            UpdateCandle(0.8f);
            FxManager.I?.Embers(FlamePos(candle), 12, 0.3f, 0.01f);
            _hoverItem = null;
            ui.HideTooltip();

            if (item.kind == OfferKind.Note)
            {
                // Level rises immediately, so the preview and combos use it from now on.
                _levels[item.hand] = Level(item.hand) + 1;
                ui.Message($"{PokerHands.Name(item.hand)}: уровень {Level(item.hand) + 1}", 1.4f);
                GameAudio.I?.Tick(3, item.transform.position);
                item.transform.DOKill();
                item.transform.DOMove(FlamePos(candle), 0.5f).SetEase(Ease.InCubic);
                item.transform.DOScale(0f, 0.5f);
                Destroy(item.gameObject, 0.55f);
                return;
            }
            // Only a flag is set here. The ShopPhase loop starts the card pick once PickItems
            // returns.
            if (item.kind == OfferKind.Seal)
            {
                _pendingSealType = item.seal;
                _sealPending = true;
                item.transform.DOKill();
                item.transform.DOScale(0f, 0.4f);
                Destroy(item.gameObject, 0.45f);
                return;
            }

            item.owned = true;
            // Slot index is the count before adding. PickItems allows the buy only when that index
            // is in range.
            var slot = ownedSlots[_owned.Count];
            _owned.Add(item);
            UpdateResources(); // the item count shows the new item
            item.restPos = slot.position;
            item.transform.DOKill();
            item.transform.DOJump(slot.position, 0.12f, 1, 0.6f, false).SetEase(Ease.OutQuad);
            item.transform.DORotate(slot.eulerAngles, 0.6f);
            GameAudio.I?.CardPlace(slot.position);
        }

        /// <summary>
        /// Fades the candle in from strength 0.3, after killing other candle tweens so they don't
        /// fight these.
        /// </summary>
        IEnumerator LightCandle()
        {
            var pos = FlamePos(candle);
            FxManager.I?.Embers(pos, 20, 0.25f, 0.01f);
            GameAudio.I?.Gust(pos, false);
            candle.strength = 0.3f;
            DOTween.Kill(candle);
            DOTween.To(() => candle.lit, x => candle.lit = x, 1f, 0.9f).SetEase(Ease.OutCubic).SetTarget(candle);
            DOTween.To(() => candle.strength, x => candle.strength = x, 1f, 1.6f).SetEase(Ease.OutCubic).SetTarget(candle);
            yield return new WaitForSeconds(1.2f);
        }

        /// <summary>
        /// Does nothing without a tutorial. Otherwise it disables the hand, which the PlayBlind
        /// loop re-enables before the first decision.
        /// </summary>
        IEnumerator Tutor(string key, string heading, string text, Vector2 at, RectTransform focus = null)
        {
            if (tutorial == null) yield break;
            playerHand.interactable = false;
            yield return tutorial.Show(key, heading, text, at, focus);
        }

        IEnumerator FirstHandTutorial()
        {
            yield return Tutor("wax", "Твоя свеча",
                "Число справа вверху — сколько <color=#a8520f><b>воска</b></color> осталось в свече.\n" +
                "Воск тратится на всё: каждый ход, каждый сброс карт и каждая покупка забирают немного воска.\n" +
                "Если воск закончится, свеча погаснет — и ты проиграешь.\n" +
                "<color=#a83a1c><b>Красная часть полосы</b></color> — это запас: воска в ней хватит примерно на 2 полных хода и 3 сброса. Старайся не опускаться ниже этой отметки.",
                new Vector2(420, 170), ui.waxPanel);
            yield return Tutor("target", "Как победить",
                "Набери столько очков, сколько написано в «Цели» наверху.\n" +
                "Набрал — тень исчезнет, а свеча получит немного воска обратно.\n" +
                "Потом придёт следующая тень, и очков понадобится больше.",
                new Vector2(0, 220), (RectTransform)ui.targetText.transform);
            // Shows the controls early so the next lesson can point at them.
            if (tutorial != null && TutorialUI.Enabled)
                ui.ShowControls(true); // reveal the cover so the next lesson can point at it
            yield return Tutor("play", "Как ходить",
                "1. Кликни по картам в руке, чтобы выбрать их (до 5 штук).\n" +
                "2. Нажми «Сыграть». Одинаковые карты, карты одной масти или подряд (пара, тройка, флеш, стрит…) дают намного больше очков.\n" +
                "3. Плохие карты можно «Сбросить» и взять вместо них новые.\n" +
                "Сколько воска стоит действие — написано прямо на кнопке.",
                new Vector2(430, -150), (RectTransform)ui.controls.transform);
        }

        /// <summary>
        /// Draws one card every 0.08s until the hand reaches HandSize or the deck is empty.
        /// </summary>
        IEnumerator Deal()
        {
            while (playerHand.cards.Count < HandSize && _deck.Count > 0)
            {
                DealOne();
                yield return new WaitForSeconds(0.08f);
            }
            UpdateResources();
            yield return new WaitForSeconds(0.35f);
        }

        /// <summary>
        /// Builds a view for one drawn card, marking it if the current rule silences it and showing
        /// any seal stored for its key.
        /// </summary>
        void DealOne()
        {
            if (!_deck.TryDraw(out var c)) return;
            var v = CardView.Create(database, c);
            v.transform.position = deckPoint.position;
            v.transform.rotation = deckPoint.rotation;
            GameAudio.I?.CardDeal(deckPoint.position);
            if (Silenced(c)) v.SetDebuffed(true);
            if (_seals.TryGetValue(Key(c), out var seal)) v.SetSeal((int)seal);
            playerHand.Add(v);
            playerHand.Layout(0.35f);
        }

        /// <summary>
        /// Sends the selection back to the deck, pays DiscardCost, updates counters, then deals
        /// replacements. _busy stays set throughout.
        /// </summary>
        IEnumerator Discard()
        {
            _busy = true;
            foreach (var c in playerHand.selected.ToList())
            {
                playerHand.Remove(c);
                c.transform.SetParent(null, true);
                c.transform.DOKill();
                c.transform.DOMove(deckPoint.position + Vector3.up * 0.02f, 0.3f).SetEase(Ease.InCubic);
                c.transform.DORotateQuaternion(deckPoint.rotation, 0.3f);
                Destroy(c.gameObject, 0.32f);
            }
            playerHand.selected.Clear();
            GameAudio.I?.CardFan();
            _wax -= DiscardCost;
            _discardsLeft--;
            _discardsSinceLastPlay++;
            UpdateResources();
            UpdateCandle(0.6f);
            playerHand.Layout(0.25f);
            yield return new WaitForSeconds(0.35f);
            yield return Deal();
            _busy = false;
        }

        // ----- card layout -----

        // Chosen cards fan over the spot where your hand was, a step toward the witch.
        IEnumerator PlaceRow(List<CardView> views, Transform row)
        {
            // Offsets are centred on the row: 5 cards give -2 to 2, 4 cards give -1.5 to 1.5,
            // spaced 0.082 apart.
            int n = views.Count;
            // The row's rotation tipped 32° about its x axis.
            var tilt = row.rotation * Quaternion.Euler(-32f, 0, 0);
            for (int i = 0; i < n; i++)
            {
                float o = i - (n - 1) / 2f;
                var v = views[i];
                v.transform.SetParent(row, true);
                v.transform.DOKill();
                v.SetTint(CardView.TableTint);
                // spread along the row axis (row.right), toward hers so they read head-on
                var to = row.position + row.right * (o * 0.082f) + Vector3.up * (Mathf.Sin(32f * Mathf.Deg2Rad) * 0.105f * 0.5f + 0.002f);
                // Each card lifts 0.06 above its spot while turning, then drops in with smoke and
                // sound.
                var seq = DOTween.Sequence();
                seq.Append(v.transform.DOMove(to + Vector3.up * 0.06f, 0.25f).SetEase(Ease.OutCubic));
                seq.Join(v.transform.DORotateQuaternion(tilt, 0.3f));
                seq.Append(v.transform.DOMove(to, 0.15f).SetEase(Ease.InCubic));
                // Captured per iteration, so each callback uses its own card's position.
                var landPos = to - Vector3.up * 0.02f;
                seq.AppendCallback(() =>
                {
                    FxManager.I?.Smoke(landPos, 2, 0.04f, Vector3.zero, 0.25f);
                    GameAudio.I?.CardPlace(landPos);
                });
                seq.SetDelay(i * 0.06f);
            }
            // Waits out the stagger plus the flight: 5 cards wait 0.75s.
            yield return new WaitForSeconds(n * 0.06f + 0.45f);
        }

        /// <summary>
        /// Sends the views to the deck and destroys them shortly after.
        /// </summary>
        IEnumerator ClearRow(List<CardView> views)
        {
            if (views.Count > 0) GameAudio.I?.CardDeal(views[0].transform.position);
            foreach (var v in views)
            {
                var t = v.transform;
                t.DOKill();
                t.DOMove(deckPoint.position + Vector3.up * 0.03f, 0.35f).SetEase(Ease.InCubic);
                t.DORotateQuaternion(deckPoint.rotation, 0.35f);
                Destroy(v.gameObject, 0.4f);
            }
            yield return new WaitForSeconds(0.4f);
        }

        // Witch leans toward the hand; the hand slides to meet her.
        IEnumerator Lean(bool inward)
        {
            // Does nothing without the parallax view.
            if (view == null) yield break;
            DOTween.Kill(view);
            DOTween.To(() => view.lean, x => view.lean = x, inward ? 1f : 0f, 0.7f).SetEase(Ease.InOutSine).SetTarget(view);
            var t = playerHand.transform;
            t.DOKill();
            t.DOLocalMoveY(inward ? -0.34f : -0.148f, 0.5f).SetEase(Ease.InOutSine);
            // Only leaning in is awaited, so callers that start the lean-back don't stall.
            yield return new WaitForSeconds(inward ? 0.5f : 0f);
        }

        /// <summary>
        /// Maps low wax to audio danger, stronger vignette and less saturation. It is zero once the
        /// target is reached.
        /// </summary>
        void UpdateDanger()
        {
            // danger = 1 - clamp01(wax / max * 1.4): 60 of 120 gives 0.3, and about 86 or more
            // gives 0.
            float danger = 1f - Mathf.Clamp01((float)_wax / maxWax * 1.4f);
            if (_score >= _blind.target) danger = 0;
            GameAudio.I?.SetDanger(danger);
            if (_vignette != null)
                DOTween.To(() => _vignette.intensity.value, x => _vignette.intensity.value = x, _baseVignette + danger * 0.2f, 1.2f);
            if (_color != null)
                DOTween.To(() => _color.saturation.value, x => _color.saturation.value = x, _baseSat - danger * 30f, 1.2f);
        }

        /// <summary>
        /// Lowers post exposure by ten times the given drop over the duration.
        /// </summary>
        void FadeWorld(float exposureDrop, float duration)
        {
            if (_color == null) return;
            DOTween.To(() => _color.postExposure.value, x => _color.postExposure.value = x,
                _color.postExposure.value - exposureDrop * 10f, duration).SetEase(Ease.InCubic);
        }

        /// <summary>
        /// Just above the flame renderer, or a fixed height above the candle when it has none.
        /// </summary>
        static Vector3 FlamePos(CandleFlicker c) =>
            c.flameRenderer != null ? c.flameRenderer.transform.position + Vector3.up * 0.03f
                                    : c.transform.position + Vector3.up * 0.15f;

        /// <summary>
        /// Wind gusts up while the flame dies over 0.6s, then settles. The coroutine waits for the
        /// whole sequence.
        /// </summary>
        IEnumerator Extinguish(CandleFlicker c)
        {
            GameAudio.I?.Extinguish(FlamePos(c));
            FxManager.I?.SmokeColumn(FlamePos(c) - Vector3.up * 0.03f, 3.5f);
            DOTween.Kill(c);
            var seq = DOTween.Sequence().SetTarget(c);
            seq.Append(DOTween.To(() => c.wind, x => c.wind = x, 1f, 0.25f));
            seq.Join(DOTween.To(() => c.lit, x => c.lit = x, 0f, 0.6f).SetEase(Ease.InCubic));
            seq.Append(DOTween.To(() => c.wind, x => c.wind = x, 0f, 0.3f));
            yield return seq.WaitForCompletion();
        }

        /// <summary>
        /// Before the deck exists, the count falls back to 52.
        /// </summary>
        void UpdateResources()
        {
            ui.SetResources(_wax, maxWax, _playsLeft, _discardsLeft, _deck?.Count ?? 52, 52, _owned.Count, ownedSlots?.Length ?? 5);
            // Reserve shown on the wax bar: two plays at MaxPlay plus three discards. With
            // defaults that is 2 * 28 + 3 * 5 = 71, and 101 under CostlyDiscards.
            int discardReserve = DiscardsLocked ? 0 : 3;
            int need = 2 * PlayCost(MaxPlay) + discardReserve * DiscardCost;
            ui.SetWaxReserve(need, "запас");
        }

        /// <summary>
        /// Builds three aligned columns (name with level, description, chips × mult) using the same
        /// level arithmetic as Eval.
        /// </summary>
        void FillCombos()
        {
            var names = new StringBuilder();
            var when = new StringBuilder();
            var worth = new StringBuilder();
            foreach (var (type, desc) in PokerHands.Reference)
            {
                var (bc, bm) = PokerHands.Base(type);
                int lvl = Level(type);
                bc += lvl * Notes.ChipsPerLevel;
                bm += lvl;
                names.AppendLine(PokerHands.Name(type) + (lvl > 0 ? $"  <size=18><color=#f2a03d>ур.{lvl + 1}</color></size>" : ""));
                when.AppendLine(desc);
                worth.AppendLine($"<color=#9fc3ff>{bc}</color> × <color=#ff7a5a>{bm}</color>");
            }
            ui.SetCombos(names.ToString(), when.ToString(), worth.ToString());
        }

        // The candle's burn marker follows the wax reserve; the flame mirrors it.
        void UpdateCandle(float duration)
        {
            // Clamped share of wax remaining, which sets the burn marker.
            float r = Mathf.Clamp01((float)_wax / maxWax);
            candleBurn.SetRemaining(r, duration);
            // burn → height: a full wax reserve gives a full flame, a spent one a stub
            DOTween.Kill(candle);
            // Flame strength is 1 for a ratio of 2/3 or more, 0.45 at empty, and 0.725 at 1/3.
            DOTween.To(() => candle.strength, x => candle.strength = x,
                Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(r * 1.5f)), duration).SetTarget(candle);
        }

        /// <summary>
        /// Updates the preview line and the buttons from the current selection. It shows nothing
        /// while the hand is locked.
        /// </summary>
        void RefreshPreview()
        {
            if (!playerHand.interactable) { ui.preview.text = ""; return; }
            var sel = playerHand.selected.Select(v => v.card).ToList();
            string playLabel = sel.Count == 0 ? "Сыграть"
                : $"Сыграть   {DuelUI.Wax(PlayCost(sel.Count), "−")}";
            ui.SetWaxPreview(sel.Count == 0 ? 0 : PlayCost(sel.Count));
            if (sel.Count == 0)
            {
                ui.preview.text = $"Выбери до {MaxPlay} карт  ·  ход стоит <color=#f2a03d>{PlayCost(1)}–{PlayCost(MaxPlay)} воска</color>";
            }
            else
            {
                // The preview includes hand levels but not seals, items or boss adjustments to
                // mult, so the real score can differ.
                var res = Eval(sel);
                // Silenced scoring cards add no chips here either, and they are counted for the
                // warning.
                int chips = res.baseChips + res.scoring.Where(Counts).Sum(PokerHands.CardChips);
                int silencedCount = res.scoring.Count(Silenced);
                ui.preview.text = $"{res.Name}   <color=#9fc3ff>{chips}</color> × <color=#ff7a5a>{res.mult}</color> = {chips * res.mult}"
                                  + (silencedCount > 0 ? $"   <color=#d9614f>({silencedCount} без очков)</color>" : "")
                                  + (_wax < PlayCost(sel.Count) ? "   <color=#d9614f>не хватит воска</color>" : "");
            }
            // Buttons also stay disabled while _busy.
            ui.SetButtons(CanPlay && !_busy, CanDiscard && !_busy, DiscardCost, DiscardsLocked, playLabel);
        }

        /// <summary>
        /// Ignores clicks for 0.8s, then returns on the next left click.
        /// </summary>
        IEnumerator WaitClick()
        {
            yield return new WaitForSeconds(0.8f);
            while (true)
            {
                if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Flags the menu to be skipped and kills every tween before reloading the active scene, so
        /// no tween keeps animating objects from the unloaded scene.
        /// </summary>
        void Restart()
        {
            MainMenu.SkipNextTime = true;
            DOTween.KillAll();
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }

}
