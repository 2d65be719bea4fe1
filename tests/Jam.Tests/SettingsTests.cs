/*
 * Drives the menu, the combinations table and the WebGL setup through Play, and reads the results
 * from UI text lines and from Unity and URP state. The expected table text is built from Names,
 * Values and Examples with Column and Worth, which join rows in the same " / " form the screen
 * shows. Some tests change state shared by the whole process, the listener volume and the pipeline
 * asset's render scale, so they set it back or reset it before measuring.
 */
using System;
using System.Linq;
using Jam.Cards;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Jam.Tests
{
    /// <summary>The menu's settings, the combinations table and the WebGL player's cut-downs.</summary>
    public class SettingsTests
    {
        // The table lists the hands strongest first, the reverse of HandType's order.
        static readonly string[] Names =
            { "Флеш-рояль", "Стрит-флеш", "Каре", "Фулл-хаус", "Флеш", "Стрит", "Тройка", "67", "Две пары", "Пара", "Старшая карта" };
        /// <summary>
        /// Chips × mult in the same order as Names; these match the base chips and mults Evaluate
        /// gives.
        /// </summary>
        static readonly (int c, int m)[] Values =
            { (130, 10), (100, 8), (60, 7), (40, 4), (35, 4), (30, 4), (30, 3), (25, 3), (20, 2), (10, 2), (5, 1) };
        /// <summary>
        /// Already joined in Column's form, ending with " /".
        /// </summary>
        const string Examples = "10 J Q K A одной масти / 5 карт подряд одной масти / 9 9 9 9 / J J J + 4 4 / 5 карт одной масти / " +
            "5 карт подряд: 5 6 7 8 9 / Q Q Q / 6 и 7 (любой масти) / 7 7 + K K / 8 8 / одна старшая карта /";

        /// <summary>
        /// For example, ("a", "b") becomes "a / b /".
        /// </summary>
        static string Column(params string[] rows) => string.Join(" / ", rows) + " /";
        /// <summary>
        /// For example, (130, 10) becomes "130 × 10".
        /// </summary>
        static string Worth((int c, int m) v) => $"{v.c} × {v.m}";
        /// <summary>
        /// A missing override fails the test with its type name rather than leaving a null to trip
        /// over later.
        /// </summary>
        static T Get<T>(VolumeProfile p) where T : VolumeComponent => p.TryGet(out T c) ? c : throw new Xunit.Sdk.XunitException("no " + typeof(T).Name);

        [Fact]
        public void MenuSetsVolumeHintsAndFullscreen()
        {
            var g = new Play();
            g.Do("slide volume 0.35");
            Assert.Equal("Звук  35%", g.Text("volumeLabel"));
            Assert.Equal(0.35f, AudioListener.volume, 3);
            // Checked against the starting mode, so the test works in either mode; two clicks must
            // return to it.
            bool full = UnityEngine.Screen.fullScreen;
            g.Do("click fullscreenButton");
            Assert.Equal(!full, UnityEngine.Screen.fullScreen);
            g.Do("click fullscreenButton");
            Assert.Equal(full, UnityEngine.Screen.fullScreen);
            g.Do("click tutorialButton");
            Assert.Equal("Подсказки: выкл", g.Text("tutorialLabel"));
            g.Do("click tutorialButton");
            Assert.Equal("Подсказки: вкл", g.Text("tutorialLabel"));
            // A third click turns hints off before Enter starts the game.
            g.Do("click tutorialButton", "key enter");
            // Hints off: the first hand opens with no lesson on any frame.
            for (int i = 0; i < 60 && !g.Shows("Выбери до"); i++) Assert.DoesNotContain("(okButton)", g.Do("wait 0.25"));
            Assert.True(g.Shows("Выбери до"));

            // The next scene keeps the chosen volume; then it goes back to the default for other tests.
            g = new Play();
            g.Do("wait 0.1");
            Assert.Equal("Звук  35%", g.Text("volumeLabel"));
            Assert.Equal(0.35f, AudioListener.volume, 3);
            g.Do("slide volume 0.8");
        }

        [Theory]
        [InlineData("combosClose")]
        [InlineData("combosButton")]
        public void CombosTableListsElevenHandsAndCloses(string close)
        {
            var g = new Play(frame: 0.05f, hints: false).Begin();
            g.Do("click combosButton", "wait 0.3");
            Assert.Equal(Column(Names), g.Text("combosNames"));
            Assert.Equal(Examples, g.Text("combosExamples"));
            Assert.Equal(Column(Values.Select(Worth).ToArray()), g.Text("combosValues"));
            g.Do("click " + close, "wait 0.3");
            // Text returns null when no line has that name, so null means the table is gone.
            Assert.Null(g.Text("combosNames"));
            Assert.DoesNotContain("(combosClose)", g.Screen);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WebGlCutsEffectsDesktopLeavesThem(bool webgl)
        {
            var g = new Play(webgl: webgl);
            g.Do("wait 0.1");
            var v = UnityEngine.Object.FindFirstObjectByType<Volume>();
            var p = v.profile;
            Assert.All(new VolumeComponent[] { Get<DepthOfField>(p), Get<FilmGrain>(p), Get<ChromaticAberration>(p), Get<LensDistortion>(p) },
                c => Assert.Equal(!webgl, c.active));
            var bloom = Get<Bloom>(p);
            Assert.True(bloom.active);
            Assert.Equal(!webgl, bloom.highQualityFiltering.value);
            Assert.Equal(webgl ? 4 : 6, bloom.maxIterations.value);
            // Only the volume's own copy is cut down; the shared asset keeps its effects.
            Assert.True(Get<DepthOfField>(v.sharedProfile).active);
            var cam = Camera.main;
            Assert.Equal(webgl ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None,
                cam.GetComponent<UniversalAdditionalCameraData>().antialiasing);
            Assert.Equal(!webgl, cam.allowMSAA);
            // Single also asserts there is exactly one spot light in the scene.
            var spot = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Single(l => l.type == LightType.Spot);
            Assert.Equal(webgl ? LightShadows.None : LightShadows.Soft, spot.shadows);
            Assert.Equal(webgl ? 0 : 1, QualitySettings.vSyncCount);
        }

        [Theory]
        [InlineData(0.05f, 0.6f)]
        [InlineData(0.02f, 1f)]   // 50 FPS is above 45
        public void SlowWebFramesLowerRenderScale(float frame, float floor)
        {
            var g = new Play(frame: frame, webgl: true);
            // The asset is shared by every test in the process.
            var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            // Reset so a scale left by an earlier run does not carry over into this one.
            urp.renderScale = 1f;
            // Sampled mid-window: 3 s warm-up, then a step of 0.1 at the end of each 2 s window.
            g.Do("wait 4");
            // The assert comes before each 2 s wait, so checks fall at 4, 6, 8 s and so on. At
            // 0.05 s a frame (20 FPS), the expected value is 1 at 4 s, 0.9 at 6 s, and it stops at
            // the 0.6 floor from k = 4. At 0.02 s it stays 1.
            for (int k = 0; k < 6; k++, g.Do("wait 2"))
                Assert.Equal(Math.Max(floor, 1f - 0.1f * k), urp.renderScale, 3);
        }
    }
}
