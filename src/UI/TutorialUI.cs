/*
 * Shows one-time tutorial panels as coroutines. Show sets the texts, sizes the panel to fit the
 * body and can frame a focus element with a pulsing highlight. It then fades in, waits for the OK
 * button, Space or Enter, and fades out. Each key shows at most once per instance, through _shown.
 * Nothing shows while the static Enabled is false; MainMenu toggles it and MarkDone clears it.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Jam.UI
{
    public class TutorialUI : MonoBehaviour
    {
        public static bool Enabled = true; // сохраняется между рестартами

        public CanvasGroup group;
        public RectTransform panel;
        public Text title;
        public Text body;
        public Button okButton;
        public RectTransform highlight; // рамка вокруг подсвечиваемого элемента

        bool _ok;
        /// <summary>
        /// Keys already shown. This set lives on the instance, so a new instance starts empty,
        /// while the static Enabled carries over.
        /// </summary>
        readonly HashSet<string> _shown = new HashSet<string>();

        void Awake()
        {
            group.alpha = 0;
            group.blocksRaycasts = group.interactable = false;
            okButton.onClick.AddListener(() => _ok = true);
            if (highlight != null) highlight.gameObject.SetActive(false);
        }

        /// <param name="panelPos">позиция панели; focus — корень элемента UI,
        /// который выделяется рамкой и пульсацией.</param>
        public IEnumerator Show(string key, string heading, string text,
                                Vector2 panelPos, RectTransform focus = null)
        {
            // A repeated key returns at once without waiting, so calling Show again for the same
            // key is harmless.
            if (!Enabled || _shown.Contains(key)) yield break;
            _shown.Add(key);

            title.text = heading;
            body.text = text;
            panel.anchoredPosition = panelPos;
            // The body takes its text's preferred height, and the panel adds a fixed 142 (64 +
            // 78). For example, a 100-unit body gives a 242-unit panel.
            float bodyH = body.preferredHeight;
            body.rectTransform.sizeDelta = new Vector2(
                body.rectTransform.sizeDelta.x, bodyH);
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, 64f + bodyH + 78f);

            if (highlight != null)
            {
                highlight.gameObject.SetActive(focus != null);
                if (focus != null)
                {
                    var corners = new Vector3[4];
                    focus.GetWorldCorners(corners); // 0 левый-нижний, 2 правый-верх
                    var parent = (RectTransform)highlight.parent;
                    // The corners are converted into the highlight parent's local space, so the
                    // frame lines up whatever the canvas scale.
                    Vector2 a = parent.InverseTransformPoint(corners[0]);
                    Vector2 b = parent.InverseTransformPoint(corners[2]);
                    // Centre anchors and pivot make anchoredPosition the frame's centre, matching
                    // (a + b) / 2.
                    highlight.anchorMin = highlight.anchorMax = new Vector2(0.5f, 0.5f);
                    highlight.pivot = new Vector2(0.5f, 0.5f);
                    highlight.anchoredPosition = (a + b) * 0.5f;
                    // The frame is 28 wider and 20 taller than the focus element, which is 14 and
                    // 10 per side.
                    highlight.sizeDelta = (b - a) + new Vector2(28f, 20f);
                    // Kills the previous pulse and resets the scale, so loops don't stack or start
                    // from an enlarged size.
                    highlight.DOKill();
                    highlight.localScale = Vector3.one;
                    highlight.DOScale(1.05f, 0.6f).SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine).SetUpdate(true);
                }
            }

            _ok = false;
            group.blocksRaycasts = group.interactable = true;
            // Any running fade is killed before fading in again. The tweens run on real time, so
            // the panel shows at timeScale 0 too.
            group.DOKill();
            DOTween.To(() => group.alpha, x => group.alpha = x, 1f, 0.3f)
                .SetTarget(group).SetUpdate(true);
            panel.localScale = Vector3.one * 0.9f;
            panel.DOScale(1f, 0.3f).SetEase(Ease.OutBack).SetUpdate(true);

            // Input during the first 0.35 s, while the fade and scale-up run, is ignored.
            yield return new WaitForSecondsRealtime(0.35f);
            while (!_ok)
            {
                if (Keyboard.current != null &&
                    (Keyboard.current.spaceKey.wasPressedThisFrame ||
                     Keyboard.current.enterKey.wasPressedThisFrame))
                    _ok = true;
                yield return null;
            }
            group.blocksRaycasts = group.interactable = false;
            DOTween.To(() => group.alpha, x => group.alpha = x, 0f, 0.25f)
                .SetTarget(group).SetUpdate(true);
            if (highlight != null)
            {
                highlight.DOKill();
                highlight.gameObject.SetActive(false);
            }
            // Real time too, so the caller isn't held at timeScale 0.
            yield return new WaitForSecondsRealtime(0.2f);
        }

        /// <summary>
        /// Turns off all later tutorials; because Enabled is static, this also holds in later
        /// scenes.
        /// </summary>
        public void MarkDone() => Enabled = false;
    }
}
