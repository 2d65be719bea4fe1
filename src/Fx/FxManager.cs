using System.Collections;
using UnityEngine;

namespace Jam.Fx
{
    // The candle atmosphere: glowing embers floating up and smoke drifting upward. Both are
    // particle systems simulated in world space.
    public class FxManager : MonoBehaviour
    {
        public static FxManager I { get; private set; }
        public Material emberMaterial, smokeMaterial;

        // Scene candles that get idle sparks rising from their flames.
        public CandleFlicker[] candles;

        ParticleSystem _embers, _smoke;

        void Awake()
        {
            I = this;
            _embers = MakeEmbers("Embers");
            _smoke = MakeSmoke("Smoke");
            // Null entries in the candles array are skipped.
            if (candles != null) foreach (var c in candles) if (c != null) AttachSparks(c);
        }

        // Burst of embers (celebration/ignition). They float up, cool down and fade out.
        public void Embers(Vector3 pos, int count, float speed = 0.25f, float spread = 0.02f)
        {
            // One EmitParams is reused; each pass overwrites every field it sets before emitting a
            // single particle.
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                ep.position = pos + Random.insideUnitSphere * spread;
                // Adding a unit-sphere offset to an upward vector of length 1.4 keeps the vertical
                // part at least 0.4 before normalizing, so every ember rises while fanning out.
                var dir = (Vector3.up * 1.4f + Random.insideUnitSphere).normalized;
                // With the default speed of 0.25, each ember starts at 0.125 to 0.325.
                ep.velocity = dir * speed * Random.Range(0.5f, 1.3f);
                ep.startSize = Random.Range(0.006f, 0.015f);
                ep.startLifetime = Random.Range(0.7f, 1.6f);
                ep.startColor = Color.Lerp(new Color(1f, 0.45f, 0.12f), new Color(1f, 0.8f, 0.45f), Random.value);
                _embers.Emit(ep, 1);
            }
        }

        // World-space smoke (ignition/burn). size - diameter of initial particles.
        public void Smoke(Vector3 pos, int count, float size, Vector3 drift, float alpha = 1f)
        {
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                // Puffs start within 0.3 * size of pos and get an extra 0.05 upward on top of
                // drift.
                ep.position = pos + Random.insideUnitSphere * size * 0.3f;
                ep.velocity = drift + Random.insideUnitSphere * 0.03f + Vector3.up * 0.05f;
                ep.startSize = size * Random.Range(0.7f, 1.3f);
                ep.startLifetime = Random.Range(1.2f, 2.4f);
                ep.rotation = Random.Range(0f, 360f);
                // alpha scales every puff's opacity, each kept between 60% and 100% of it.
                ep.startColor = new Color(1f, 1f, 1f, alpha * Random.Range(0.6f, 1f));
                _smoke.Emit(ep, 1);
            }
        }

        // Steady, slow column of smoke rising above a point - for the lit candle.
        public void SmokeColumn(Vector3 pos, float duration)
        {
            // Like any coroutine, the column also ends if this object is deactivated or destroyed.
            StartCoroutine(SmokeColumnRoutine(pos, duration));
        }
        IEnumerator SmokeColumnRoutine(Vector3 pos, float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                // Opacity falls linearly from 0.75 toward 0 over the duration.
                float fade = 1f - t / duration;
                // Small sine offsets make the column sway sideways while it climbs at 0.11 per
                // second.
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos + new Vector3(Mathf.Sin(t * 7f) * 0.003f, 0, 0),
                    velocity = new Vector3(Mathf.Sin(t * 2.3f) * 0.02f, 0.11f, Mathf.Cos(t * 1.7f) * 0.01f),
                    startSize = 0.018f, startLifetime = 2.6f, rotation = Random.Range(0f, 360f),
                    startColor = new Color(0.9f, 0.9f, 0.95f, 0.75f * fade)
                };
                _smoke.Emit(ep, 1);
                // t advances by a fixed 0.035 per step, not by measured time, so a duration of 1
                // gives 29 puffs however frames stall.
                t += 0.035f;
                yield return new WaitForSeconds(0.035f);
            }
        }

        ParticleSystem MakeEmbers(string n)
        {
            var ps = NewSystem(n, emberMaterial);
            var main = ps.main;
            main.gravityModifier = -0.04f;            // warm air pushes upward
            // Caps live embers; emissions past 600 are dropped until older ones die.
            main.maxParticles = 600;
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.12f; noise.frequency = 1.6f;
            noise.scrollSpeed = 0.4f;
            // Embers start white and cool toward orange, fading out mostly in the second half of
            // their life while shrinking to a fifth of their start size.
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            return ps;
        }

        ParticleSystem MakeSmoke(string n)
        {
            var ps = NewSystem(n, smokeMaterial);
            var main = ps.main;
            // A weaker lift than the embers, so smoke rises slowly.
            main.gravityModifier = -0.01f;
            main.maxParticles = 800;
            // Speeds above 0.3 are damped toward that limit, which keeps a large drift passed to
            // Smoke from flinging puffs far.
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true; lim.dampen = 0.08f;
            lim.limit = 0.3f;
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.05f; noise.frequency = 0.8f;
            noise.scrollSpeed = 0.2f;
            // Smoke fades in over the first 15% of its life and out by its end, while growing from
            // 0.6 to 2.6 times its start size and spinning slowly either way.
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.6f));
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            return ps;
        }

        ParticleSystem NewSystem(string n, Material mat)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared while being configured, then started with Play; with emission
            // off it makes nothing itself but keeps simulating particles passed to Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space leaves particles where they were emitted instead of following this
            // object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;            // all movement comes from initial velocity
            var em = ps.emission; em.enabled = false;  // only burst/manual emissions
            var sh = ps.shape; sh.enabled = false;
            // Adding the ParticleSystem also adds its renderer, which is fetched here.
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // --- Idle flame sparks for ambient candles ---
        void AttachSparks(CandleFlicker c)
        {
            var go = new GameObject("IdleSparks");
            // Parented to the flame when the candle has one, so the 0.5 offset is in the flame's
            // local units and follows its scale.
            go.transform.SetParent(c.flameRenderer != null ? c.flameRenderer.transform : c.transform, false);
            go.transform.localPosition = new Vector3(0, 0.5f, 0); // tip of the flame in local coords
            go.AddComponent<CandleSparks>().Init(c, this);
        }

        // A single slowly rising idle mote near a lit candle.
        public void IdleSpark(Vector3 pos)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = new Vector3(Random.Range(-0.02f, 0.02f), Random.Range(0.08f, 0.16f), Random.Range(-0.02f, 0.02f)),
                startSize = Random.Range(0.003f, 0.006f),
                startLifetime = Random.Range(0.8f, 1.6f),
                startColor = new Color(1f, 0.6f, 0.25f)
            };
            _embers.Emit(ep, 1);
        }
    }

    // Idle spark motes rising from a single candle's flame.
    public class CandleSparks : MonoBehaviour
    {
        CandleFlicker _c; FxManager _fx; float _next;
        public void Init(CandleFlicker c, FxManager fx)
        {
            _c = c; _fx = fx;
            // The first spark waits 1 to 3 seconds, staggering the candles.
            _next = Time.time + Random.Range(1f, 3f);
        }
        void Update()
        {
            // Sparking stops once the candle is destroyed.
            if (_c == null || Time.time < _next) return;
            // Stronger candles spark more often: strength 2 gives a wait of 0.6 to 1.75 seconds,
            // while any strength at or below 0.3 counts as 0.3, for waits up to about 11.7
            // seconds.
            _next = Time.time + Random.Range(1.2f, 3.5f) / Mathf.Max(0.3f, _c.strength);
            // The timer keeps running while the candle is out; only the emission is skipped.
            if (_c.lit > 0.5f) _fx.IdleSpark(transform.position);
        }
    }
}
