/*
 * Lowers rendering cost when the game runs as WebGL, or in the editor with ForceWebInEditor set.
 * Init runs once before the first scene loads. It sets frame pacing for both cases and subscribes
 * OnSceneLoaded. On web, each loaded scene then has its Volume profiles, cameras and spot lights
 * downgraded, and one AutoResolution object is kept in the scene. AutoResolution then lowers the
 * URP render scale in steps, based on measured frame times.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Jam
{
    /// <summary>
    /// На WebGL отключает тяжёлые эффекты постобработки, MSAA и тени
    /// прожекторов. Таргет FPS снимается до загрузки сцен.
    /// </summary>
    public static class PlatformQuality
    {
        /// <summary>
        /// Init reads this only once, before the first scene loads, so frame pacing follows its
        /// value at that moment. OnSceneLoaded reads it again on every load.
        /// </summary>
        public static bool ForceWebInEditor;
        static bool IsWeb => Application.platform == RuntimePlatform.WebGLPlayer ||
                             (Application.isEditor && ForceWebInEditor);


        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            if (IsWeb)
            {
                Application.targetFrameRate = -1;  // браузер сам лимитит vsync-ом rAF
                QualitySettings.vSyncCount = 0;
            }
            else
            {
                // вне вебгла: v-sync
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
            }

            // Removing the handler before adding it keeps a single subscription, even if Init runs
            // more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            if (!IsWeb) return;

            foreach (var v in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                // Volumes with no profile asset assigned are left alone.
                if (v.sharedProfile == null) continue;
                // profile gives this Volume its own profile instance, so the edits below leave the
                // shared asset unchanged.
                var p = v.profile;
                Off<DepthOfField>(p);
                Off<FilmGrain>(p);
                Off<ChromaticAberration>(p);
                Off<LensDistortion>(p);
                // Bloom stays on but gets cheaper: low-quality filtering and at most 4 iterations.
                if (p.TryGet(out Bloom b))
                {
                    b.highQualityFiltering.Override(false);
                    b.maxIterations.Override(4);
                }
            }
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                // Cameras with URP camera data switch to FXAA; cameras without it only lose MSAA.
                var add = c.GetComponent<UniversalAdditionalCameraData>();
                if (add != null) add.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
                c.allowMSAA = false;
            }
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Spot) l.shadows = LightShadows.None;

            // The new object belongs to the loaded scene, so it is created again after a scene
            // change; the check prevents a second one while one already exists.
            if (Object.FindFirstObjectByType<AutoResolution>() == null)
                new GameObject("AutoResolution").AddComponent<AutoResolution>();
        }

        /// <summary>По замеру кадра само снижает renderScale, пока средний
        /// кадр длиннее, чем при 45 FPS.</summary>
        class AutoResolution : MonoBehaviour
        {
            /// <summary>
            /// Lower bound for renderScale. Steps of 0.1 from 1.0 reach it after four drops: 0.9,
            /// 0.8, 0.7, 0.6.
            /// </summary>
            const float Min = 0.6f;
            /// <summary>
            /// _t is the time in the current window, _acc the summed frame time and _n the frame
            /// count.
            /// </summary>
            float _t, _acc; int _n; float _wait = 3f; // прогрев: шейдеры, сцена

            void Update()
            {
                var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
                          as UniversalRenderPipelineAsset;
                if (urp == null) { enabled = false; return; }
                float dt = Time.unscaledDeltaTime;
                if (_wait > 0) { _wait -= dt; return; }
                _t += dt; _acc += dt; _n++;
                // Each window lasts 2 s. For example, 80 frames give an average of 0.025 s, which
                // is above 1/45 (about 0.0222 s), so the scale drops by 0.1. 100 frames give 0.02
                // s, so the scale stays.
                if (_t < 2f) return;
                float avg = _acc / _n;
                _t = _acc = 0; _n = 0;
                if (avg > 1 / 45f && urp.renderScale > Min)
                    urp.renderScale = Mathf.Max(Min, urp.renderScale - 0.1f);
            }

            void OnDestroy()
            {
                // иначе в редакторе renderScale залипает в ассете пайплайна
                if (Application.isEditor &&
                    UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
                        is UniversalRenderPipelineAsset urp)
                    urp.renderScale = 1f;
            }
        }

        /// <summary>
        /// Turns a component off only if the profile contains it; missing types are ignored.
        /// </summary>
        static void Off<T>(VolumeProfile p) where T : VolumeComponent
        {
            if (p.TryGet(out T c)) c.active = false;
        }
    }
}
