/*
 * Runs the start screen as a coroutine. Run fades the menu in, then waits for a candle click,
 * Enter, Space or the start button. It then fades the menu out and hands over to the caller's
 * lightCandle routine. Awake wires the volume slider, tutorial toggle and fullscreen button, and
 * starts with the menu hidden. Volume and SkipNextTime are static, so they survive a scene reload.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Jam.UI
{
    /// <summary>
    /// Стартовый экран: громкость, подсказки, полноэкранный режим.
    /// Зажечь свечу = начать.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        public CanvasGroup group;
        public Text title;
        public Text subtitle;
        public Text hint;
        public Button startButton;
        public Slider volume;
        public Text volumeLabel;
        public Button tutorialButton;
        public Text tutorialLabel;
        public Button fullscreenButton;
        public Collider candleCollider;
        /// <summary>
        /// Run resets it after use, so only the next showing is skipped.
        /// </summary>
        public static bool SkipNextTime; // при перезапуске меню не открывается

        /// <summary>
        /// Static, so a reloaded scene restores the last slider value; starts at 0.8, shown as 80%.
        /// </summary>
        static float s_volume = 0.8f;
        bool _start;

        void Awake()
        {
            AudioListener.volume = s_volume;
            volume.SetValueWithoutNotify(s_volume);
            volume.onValueChanged.AddListener(x =>
            {
                AudioListener.volume = x;
                s_volume = x; // между сценами; на диск не пишем
                UpdateLabels();
            });
            if (startButton != null)
                startButton.onClick.AddListener(() => _start = true);
            if (tutorialButton != null)
                tutorialButton.onClick.AddListener(() =>
                {
                    TutorialUI.Enabled = !TutorialUI.Enabled;
                    UpdateLabels();
                });
            // Unlike startButton and tutorialButton, fullscreenButton is used without a null
            // check, so it must be assigned.
            fullscreenButton.onClick.AddListener(() =>
                Screen.fullScreen = !Screen.fullScreen);
            UpdateLabels();
            // Stays hidden and non-interactive until Run shows it; when SkipNextTime is set, it
            // stays hidden.
            group.alpha = 0; group.blocksRaycasts = group.interactable = false;
        }

        void UpdateLabels()
        {
            volumeLabel.text = $"Звук  {Mathf.RoundToInt(volume.value * 100f)}%";
            if (tutorialLabel != null)
                tutorialLabel.text = TutorialUI.Enabled ? "Подсказки: вкл" : "Подсказки: выкл";
        }

        public IEnumerator Run(CandleFlicker candle, System.Func<IEnumerator> lightCandle)
        {
            if (SkipNextTime) // во время перезапуска — только горящая свеча
            {
                SkipNextTime = false;
                yield break;
            }
            // Resets the candle's lit value to 0 while the menu is up.
            candle.lit = 0f;
            _start = false;
            group.blocksRaycasts = group.interactable = true;
            DOTween.To(() => group.alpha, x => group.alpha = x, 1f, 1.2f)
                .SetTarget(group);
            // Kills any earlier hint tween before starting an endless yoyo between the current
            // alpha and 0.35.
            hint.DOKill();
            DOTween.To(() => hint.color.a, a =>
            {
                var c = hint.color; c.a = a; hint.color = c;
            }, 0.35f, 1.2f).SetLoops(-1, LoopType.Yoyo)
                .SetEase(Ease.InOutSine).SetTarget(hint);

            var cam = Camera.main;
            while (!_start)
            {
                var m = Mouse.current;
                // A click counts only if the ray from the cursor hits candleCollider within 5
                // units.
                if (m != null && m.leftButton.wasPressedThisFrame &&
                    candleCollider != null && cam != null &&
                    candleCollider.Raycast(
                        cam.ScreenPointToRay(m.position.ReadValue()),
                        out _, 5f))
                    _start = true;
                if (Keyboard.current != null &&
                    (Keyboard.current.enterKey.wasPressedThisFrame ||
                     Keyboard.current.spaceKey.wasPressedThisFrame))
                    _start = true;
                // Checks once per frame, because wasPressedThisFrame is true only in the frame of
                // the press.
                yield return null;
            }

            group.blocksRaycasts = group.interactable = false;
            // Killing by target stops the endless hint loop and any fade-in still running on
            // group, so the fade-out below is not fought.
            DOTween.Kill(hint);
            DOTween.Kill(group);
            DOTween.To(() => group.alpha, x => group.alpha = x, 0f, 0.6f)
                .SetTarget(group);
            yield return lightCandle(); // меню исчезает — свеча вспыхивает
        }
    }
}
