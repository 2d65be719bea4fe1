using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Jam.Duel
{
    /// <summary>
    /// Everything the player sees. No logic (order checks, scoring) lives
    /// here — it only renders state.
    /// </summary>
    public class DuelUI : MonoBehaviour
    {
        public Text runInfo;
        public Text ruleText;           // boss effect, visible during the blind
        public Image ruleIcon;              // e.g. the silenced suit's symbol
        public Image ruleIconBacking;

        public Text targetText;         // big number — the whole point
        /// <summary>Progress toward the target — 0 with no score, 1 when cleared.</summary>
        public Image progressFill;
        public Text playLabelText;

        /// <summary>Plays / Discards are the main strategic spend — big. Deck and
        /// Inventory are context — small, below.</summary>
        public Text resourcesText;
        /// <summary>The one global resource: wax.</summary>
        [Header("Wax (the one resource)")]
        public Text waxText;
        public Image waxFill;
        /// <summary>Play cost drawn as a paler chunk off the end of the fill —
        /// "if I play this, it costs THIS much."</summary>
        public Image waxGhost;
        public RectTransform waxPanel;
        /// <summary>Marker on the wax bar at the reserve level.</summary>
        public RectTransform waxMarker;
        public Text waxMarkerLabel;
        public Image waxReserveZone;

        [Header("Combinations table")]
        /// <summary>Table of combinations, opened from its button.</summary>
        public Button combosButton;
        public CanvasGroup combosPanel;
        public Text combosNames;
        public Text combosExamples;
        public Text combosValues;
        public Button combosClose;

        /// <summary>Colors inlined in rich-text strings.</summary>
        public static readonly Color WaxColor = new Color(0.95f, 0.63f, 0.24f);
        public const string WaxHex = "#f2a03d";
        public const string ChipsHex = "#9fc3ff";
        public const string MultHex = "#ff7a5a";
        public const string BadHex = "#d9614f";

        public Text preview;
        public Text calcText;           // "Pair\n12 × 2"
        public Text message;

        public Button playButton;
        public Button discardButton;
        public Text discardLabel;
        public CanvasGroup controls;

        [Header("Shop / items")]
        public CanvasGroup tooltip;
        public Text tooltipTitle;
        public Text tooltipBody;
        public Text[] priceLabels;      // cost tag tracking each shop item
        public CanvasGroup shopControls;    // its own group — the duel's stays faded out
        public Button continueButton;

        public event Action PlayClicked;
        public event Action DiscardClicked;
        public event Action ContinueClicked;
        public event Action CombosClicked;

        private int _shownScore;
        private int _wax;
        private int _maxWax = 120;

        void Awake()
        {
            playButton.onClick.AddListener(() => PlayClicked?.Invoke());
            discardButton.onClick.AddListener(() => DiscardClicked?.Invoke());
            if (continueButton != null) continueButton.onClick.AddListener(() => ContinueClicked?.Invoke());
            if (combosButton != null) combosButton.onClick.AddListener(() => CombosClicked?.Invoke());
            if (combosClose != null) combosClose.onClick.AddListener(() => ShowCombos(false));
            // The panel starts hidden and doesn't block input until ShowCombos(true).
            if (combosPanel != null) { combosPanel.alpha = 0f; combosPanel.interactable = combosPanel.blocksRaycasts = false; }
            if (tooltip != null) tooltip.alpha = 0f;
            if (shopControls != null) { shopControls.alpha = 0f; shopControls.interactable = shopControls.blocksRaycasts = false; }
            if (priceLabels != null) foreach (var p in priceLabels) p.text = "";
            calcText.text = preview.text = message.text = "";
        }

        public void SetRun(Blind b, Sprite suitIcon)
        {
            runInfo.text = $"Ночь {b.night}  ·  Тень {b.index}/3\n<b>{b.name}</b>";
            ruleText.text = b.IsBoss ? b.ShortRule : "";
            bool silenceIcon = b.rule == BossRule.SuitSilenced && suitIcon != null;
            ruleIcon.enabled = silenceIcon;
            if (ruleIconBacking != null) ruleIconBacking.enabled = silenceIcon;
            if (silenceIcon) ruleIcon.sprite = suitIcon;
            // Shifts the rule text right to make room for the icon when it shows.
            ruleText.rectTransform.anchoredPosition = new Vector2(silenceIcon ? 98f : 40f, ruleText.rectTransform.anchoredPosition.y);
        }

        public void SetResources(int wax, int maxWax, int plays, int discards, int deck, int deckTotal, int items, int maxItems)
        {
            if (waxText != null && wax != _wax)
            {
                // Finishes any running punch first, so the scale returns to rest and repeated
                // changes don't stack offsets.
                waxText.transform.DOComplete();
                // The punch direction follows the change: it shrinks when wax drops and grows when
                // wax rises.
                waxText.transform.DOPunchScale(Vector3.one * (wax < _wax ? -0.12f : 0.15f), 0.35f, 5, 0.6f);
            }
            // Clamped to at least 1 so every wax fraction below divides safely. _wax is
            // overwritten only here, after the punch above has compared against the previous
            // value.
            _wax = wax; _maxWax = Mathf.Max(1, maxWax);
            if (waxText != null) waxText.text = wax.ToString();
            if (waxFill != null)
            {
                // The fill trails the number: you see where you LAND, then watch
                // the bar catch up — the cost is felt as it goes, not instantly.
                DOTween.Kill(waxFill);
                DOTween.To(() => waxFill.fillAmount, x => waxFill.fillAmount = x,
                    (float)wax / _maxWax, 0.5f).SetTarget(waxFill);
            }
            // Resets the cost preview, so the ghost marks the new wax level. SetWaxPreview is not
            // called: it would kill the trailing fill tween started above.
            if (waxGhost != null) waxGhost.fillAmount = (float)_wax / _maxWax;
            resourcesText.text =
                $"Ходы  <b>{plays}</b>    Сбросы  <b>{discards}</b>\n" +
                $"<size=21>Предметы {items}/{maxItems}    Колода {deck}/{deckTotal}</size>";
        }

        /// <summary>Places the reserve marker and its label on the wax bar and
        /// shades the reserve zone.</summary>
        public void SetWaxReserve(int reserve, string label)
        {
            if (waxMarker == null) return;
            float f = Mathf.Clamp01((float)reserve / _maxWax);
            // The danger zone: below this line the fill is on loan — the ante
            // takes it next time. The gap between the fill and this line IS the
            // cushion you have; the moment it's gone, every play is one off.
            if (waxReserveZone != null) waxReserveZone.fillAmount = Mathf.Min(f, (float)_wax / _maxWax);
            float width = waxFill != null ? waxFill.rectTransform.rect.width : 390f;
            // Takes the fill's anchored position as its center. Without a fill, it falls back to a
            // 390-wide bar centered at 0.
            float left = waxFill != null ? waxFill.rectTransform.anchoredPosition.x - width * 0.5f : -195f;
            // Example: left -195, width 390, reserve 30 of 120 (f 0.25) puts the marker at x
            // -97.5.
            waxMarker.anchoredPosition = new Vector2(left + width * f, waxMarker.anchoredPosition.y);
            if (waxMarkerLabel != null)
            {
                waxMarkerLabel.text = label;
                // Clamp the label so it never runs past the bar's ends.
                var lr = waxMarkerLabel.rectTransform;
                float half = lr.rect.width * 0.5f;
                // The label may overhang each end by 6 units. Example: a 60-wide label on that bar
                // stays between -171 and 171.
                float lx = Mathf.Clamp(waxMarker.anchoredPosition.x, left + half - 6f, left + width - half + 6f);
                lr.anchoredPosition = new Vector2(lx, lr.anchoredPosition.y);
            }
        }

        /// <summary>
        /// Read from alpha, so during a fade this flips at the halfway point.
        /// </summary>
        public bool CombosOpen => combosPanel != null && combosPanel.alpha > 0.5f;

        public void ShowCombos(bool on)
        {
            if (combosPanel == null) return;
            DOTween.Kill(combosPanel);
            DOTween.To(() => combosPanel.alpha, a => combosPanel.alpha = a, on ? 1f : 0f, 0.2f).SetTarget(combosPanel);
            // Input switches immediately, not after the fade, so a closing panel stops catching
            // clicks at once.
            combosPanel.interactable = combosPanel.blocksRaycasts = on;
        }

        /// <summary>Fills the three columns of the combinations table.</summary>
        public void SetCombos(string names, string examples, string values)
        {
            combosNames.text = names;
            combosExamples.text = examples;
            combosValues.text = values;
        }

        /// <summary>The ghost shows the current wax; the fill drops by the cost
        /// at once.</summary>
        public void SetWaxPreview(int cost)
        {
            if (waxGhost == null) return;
            waxGhost.fillAmount = (float)_wax / _maxWax;
            // Kills the trailing fill tween so it can't overwrite the preview. Example: wax 50,
            // cost 20, max 120 gives a ghost at 0.417 and a fill at 0.25. A cost above wax floors
            // the fill at 0.
            if (waxFill != null) { DOTween.Kill(waxFill); waxFill.fillAmount = (float)Mathf.Max(0, _wax - cost) / _maxWax; }
        }

        /// <summary>A wax amount as colored rich text.</summary>
        public static string Wax(int amount, string prefix = "−")
            => $"<color={WaxHex}>{prefix}{amount} воска</color>";

        public void ShowTooltip(string title, string body, Vector2 screenPos)
        {
            tooltipTitle.text = title;
            tooltipBody.text = body;
            // Grow the body and the panel to fit the text.
            float bodyHeight = tooltipBody.preferredHeight;
            tooltipBody.rectTransform.sizeDelta = new Vector2(tooltipBody.rectTransform.sizeDelta.x, bodyHeight);
            var rt = (RectTransform)tooltip.transform;
            // The panel height is 62 for the title plus the body height plus 16 padding. A
            // 100-high body gives 178.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, 62f + bodyHeight + 16f);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)rt.parent, screenPos, null, out local);
            bool onRight = screenPos.x > Screen.width * 0.6f;
            // In the right 40% of the screen, a pivot x of 1.05 puts the panel left of the point;
            // otherwise -0.05 puts it to the right. Pivot y 0 puts the bottom edge 20 units above
            // the point.
            rt.pivot = new Vector2(onRight ? 1.05f : -0.05f, 0f); // bottom edge
            rt.anchoredPosition = local + new Vector2(0f, 20f);
            tooltip.alpha = 1f;
        }

        public void HideTooltip() { if (tooltip != null) tooltip.alpha = 0f; }

        // Places price label i over a world position; empty text just clears it.
        public void SetPriceLabel(int i, string text, Vector3 worldPos, Camera cam)
        {
            if (priceLabels == null || i >= priceLabels.Length) return;
            var lbl = priceLabels[i];
            lbl.text = text;
            // Positioning is skipped for empty text, so clearing a label doesn't use the camera.
            if (string.IsNullOrEmpty(text)) return;
            Vector2 local;
            Vector2 screen = cam.WorldToScreenPoint(worldPos);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)lbl.transform.parent, screen, null, out local);
            lbl.rectTransform.anchoredPosition = local;
        }

        public void ClearPriceLabels()
        {
            if (priceLabels != null) foreach (var p in priceLabels) p.text = "";
        }

        public void ShowShop(bool on)
        {
            shopControls.DOKill();
            DOTween.To(() => shopControls.alpha, a => shopControls.alpha = a, on ? 1f : 0f, 0.25f).SetTarget(shopControls);
            shopControls.interactable = shopControls.blocksRaycasts = on;
        }

        public void SetTarget(int score, int target, bool animate)
        {
            targetText.DOKill();
            if (!animate)
            {
                // Keeps _shownScore in step, so the next animated count starts from here.
                _shownScore = score;
                WriteTarget(score, target);
                return;
            }
            // Counts from the last shown score, not from zero. SetTarget lets the DOKill above
            // cancel an unfinished count.
            DOTween.To(() => _shownScore, x => { _shownScore = x; WriteTarget(x, target); }, score, 0.8f)
                .SetEase(Ease.OutCubic)
                .SetTarget(targetText);
        }

        private void WriteTarget(int score, int target)
        {
            targetText.text = $"<size=26>Цель</size>  {target}\n<size=30>{score}</size>";
            // Max(1, target) guards a zero target. The clamp keeps an overscore at a full bar; for
            // example, 150 of 300 gives 0.5.
            if (progressFill != null) progressFill.fillAmount = Mathf.Clamp01((float)score / Mathf.Max(1, target));
        }

        public void ShowControls(bool on)
        {
            controls.DOKill();
            DOTween.To(() => controls.alpha, a => controls.alpha = a, on ? 1f : 0f, 0.2f).SetTarget(controls);
            controls.interactable = on;
            controls.blocksRaycasts = on;
        }

        public void SetButtons(bool canPlay, bool canDiscard, int discardCost, bool discardsLocked = false, string playLabel = null)
        {
            playButton.interactable = canPlay;
            discardButton.interactable = canDiscard;
            // Locked takes precedence over the cost, and a cost of 0 shows the free label.
            discardLabel.text = discardsLocked ? "Сбросы запрещены"
                : discardCost == 0 ? "Сбросить  (даром)"
                : "Сбросить   " + Wax(discardCost, "−");
            // A null label leaves the current text unchanged.
            if (playLabel != null) playLabelText.text = playLabel;
        }

        /// <summary>Chips × mult as two factors, always in opposite colors.</summary>
        public void Calc(string combo, int chips, int mult)
        {
            calcText.DOKill();
            // Restores full alpha because ClearCalc fades the text out. The kill above also
            // cancels that fade's OnComplete, which would otherwise blank this new text.
            var c = calcText.color; c.a = 1f; calcText.color = c;
            calcText.text = $"{combo}\n<color={ChipsHex}>{chips}</color>  ×  <color={MultHex}>{mult}</color>";
        }

        public void CalcTotal(string combo, int chips, int mult, int bonus = 0)
        {
            string bonusText = bonus != 0 ? $"  +  <color=#c58cff>{bonus}</color>" : "";
            // Example: chips 12, mult 2, bonus 5 shows 29.
            calcText.text = $"{combo}\n<color={ChipsHex}>{chips}</color>  ×  <color={MultHex}>{mult}</color>{bonusText}\n<size=48>{chips * mult + bonus}</size>";
            calcText.transform.DOKill();
            // Resets the scale before punching, so a punch cut off mid-way can't leave the text at
            // a wrong size.
            calcText.transform.localScale = Vector3.one;
            calcText.transform.DOPunchScale(Vector3.one * 0.18f, 0.4f, 6, 0.6f);
        }

        public void ClearCalc() => Fade(calcText, 0f, 0.35f).OnComplete(() => calcText.text = "");

        public void Message(string text, float hold = 1.6f)
        {
            // Kills the previous sequence, since all of it targets message, so an old fade-out
            // can't hide the new text.
            message.DOKill();
            message.text = text;
            var c = message.color; c.a = 0f; message.color = c;
            var seq = DOTween.Sequence();
            seq.Append(Fade(message, 1f, 0.3f));
            // A hold of 0 or less leaves the message up until HideMessage.
            if (hold > 0f) seq.AppendInterval(hold).Append(Fade(message, 0f, 0.5f));
            seq.SetTarget(message);
        }

        /// <summary>Fades the banner out early.</summary>
        public void HideMessage()
        {
            message.DOKill();
            Fade(message, 0f, 0.3f);
        }

        public static Tween Fade(Graphic g, float target, float duration)
            => DOTween.To(() => g.color.a, a => { var c = g.color; c.a = a; g.color = c; }, target, duration).SetTarget(g);
    }
}
