using UnityEngine;

namespace Jam
{
    /// <summary>
    /// Layered procedural flicker for a candle: a drifty light intensity plus faster micro flicker,
    /// plus slow position jitter on the light itself, plus a wind input you can push around.
    /// Runs in edit mode as well as in play (ExecuteAlways).
    /// </summary>
    [ExecuteAlways]
    public class CandleFlicker : MonoBehaviour
    {
        [Header("Refs")]
        public Light candleLight;
        public Renderer flameRenderer;
        public Renderer glowRenderer;       // halo around it
        public Renderer waxRenderer;

        [Header("State")]
        [Range(0f, 1f)] public float strength = 1f;
        [Tooltip("1 = burning, 0 = extinguished. Tween it down to blow the candle out.")]
        [Range(0f, 1f)] public float lit = 1f;
        [Tooltip("Vertical offset for the light as the candle burns down (set by CandleBurn).")]
        public float lightYOffset;
        [Tooltip("Horizontal wind push, -1..1")]
        [Range(-1f, 1f)] public float wind;

        [Header("Light")]
        public float baseIntensity = 2.2f;
        public float flickerAmount = 0.18f;
        public float flickerSpeed = 7f;
        public float lightJitter = 0.006f; // meters of light wander
        [Header("Flame")]
        public float flameIntensity = 7f;
        public float glowIntensity = 0.35f;
        [Tooltip("This candle drives the room-wide light level (dust etc.)")]
        public bool publishGlobal = true;

        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int SwayId = Shader.PropertyToID("_Sway");
        static readonly int StretchId = Shader.PropertyToID("_Stretch");
        static readonly int CandleLitId = Shader.PropertyToID("_JamCandleLit");
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int FlamePosId = Shader.PropertyToID("_FlamePos");

        MaterialPropertyBlock _mpb;
        Vector3 _lightBasePos;
        bool _hasBase;
        float _seed;

        void OnEnable()
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // A per-enable seed keeps several candles from flickering in step.
            _seed = Random.value * 100f;
            if (candleLight != null && !_hasBase)
            {
                // The base is captured once, at the first enable with a light: a re-enable after
                // Update has moved the light would take in its jitter and offsets. A light assigned
                // later gets no jitter until re-enabled.
                _lightBasePos = candleLight.transform.localPosition;
                _hasBase = true;
            }
        }

        void Update()
        {
            // The realtime clock lets the preview animate outside play mode.
            float t = (Application.isPlaying ?  Time.time:(float)Time.realtimeSinceStartupAsDouble) + _seed;
            float s = Mathf.Clamp01(strength);

            // While lit, the published level never falls below 40% of lit.
            if (publishGlobal) Shader.SetGlobalFloat(CandleLitId, lit * Mathf.Lerp(0.4f, 1f, s));

            // Flame power: a visible oscillation over a wavy random walk. The low octave is the
            // "character" (the flame calms down, re-lights); the sharp term adds some crackle; and
            // RARE downward sag events (noise to the 6th power -> brief, shallow dips)
            // keep it a living candle instead of a metronome.
            float slowWave = Mathf.PerlinNoise(t * 0.6f, 0.3f) - 0.5f;
            float microWave = Mathf.PerlinNoise(t * flickerSpeed, 1.7f) - 0.5f;
            // Perlin output stays near 0..1, so the 6th power is almost zero except at peaks: 0.9
            // gives about 0.53, 0.5 about 0.016.
            float sag = Mathf.Pow(Mathf.PerlinNoise(t * 1.3f, 5.1f), 6f);
            // Only wind magnitude counts, so wind from either side dims the flame.
            float flick = 1f + slowWave * flickerAmount + microWave * flickerAmount * 0.8f
                          - sag * 0.35f - Mathf.Abs(wind) * 0.3f;
            // The light dims with the candle's strength.
            float power = Mathf.Lerp(0.05f, 1f, s);
            if (candleLight != null)
            {
                candleLight.intensity = baseIntensity * flick * power * lit;
                if (_hasBase)
                {
                    // Each axis wanders within ±lightJitter, and height is untouched.
                    Vector3 jitter = new Vector3(Mathf.PerlinNoise(t * 3f, 9f) - 0.5f, 0f,
                                                 Mathf.PerlinNoise(t * 3f, 13f) - 0.5f) * (lightJitter * 2f);
                    // Rebuilt from the base every frame, so jitter and offsets never accumulate.
                    candleLight.transform.localPosition = _lightBasePos + jitter + new Vector3(wind * 0.01f, lightYOffset, 0f);
                }
            }

            if (flameRenderer != null)
            {
                // One block is shared by all renderers, so each one reloads its own values before
                // writing.
                flameRenderer.GetPropertyBlock(_mpb);
                _mpb.SetFloat(IntensityId, flameIntensity * flick * Mathf.Lerp(0.2f, 1f, s) * lit);
                _mpb.SetFloat(SwayId, wind * 0.35f + (Mathf.PerlinNoise(t * 1.1f, 3.3f) - 0.5f) * 0.05f);
                // The modulated height: taller with strength, shorter in wind and as the
                // candle goes out.
                _mpb.SetFloat(StretchId, Mathf.Lerp(0.35f, 1f, s) * (1f + microWave * 0.12f - Mathf.Abs(wind) * 0.2f) * Mathf.Lerp(0.05f, 1f, lit));
                flameRenderer.SetPropertyBlock(_mpb);
            }

            if (waxRenderer != null)
            {
                waxRenderer.GetPropertyBlock(_mpb);
                _mpb.SetFloat(StrengthId, Mathf.Lerp(0.15f, 1f, s) * (0.9f + 0.1f * flick) * lit);
                // Points 30% of the flame's world height above its pivot.
                if (flameRenderer != null) _mpb.SetVector(FlamePosId, flameRenderer.transform.position + Vector3.up * (flameRenderer.transform.lossyScale.y * 0.3f));
                waxRenderer.SetPropertyBlock(_mpb);
            }

            if (glowRenderer != null)
            {
                glowRenderer.GetPropertyBlock(_mpb);
                // Glow scales with raw strength, so it vanishes fully at strength 0, unlike the
                // light and flame floors.
                _mpb.SetFloat(IntensityId, glowIntensity * flick * s * lit);
                glowRenderer.SetPropertyBlock(_mpb);
            }
        }
    }
}
