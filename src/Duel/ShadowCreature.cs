/*
 * Animates a shadow figure: idle breathing, head sway, blinking and flickering eyes each frame,
 * plus tweened reactions triggered from outside. Start records the rest position, body scale, head
 * position and base eye intensity, and every move is built as an offset from those. Eye brightness
 * is a product of several factors held in fields (pulse multiplier, blink, flicker, opacity).
 * EyePulse, blinks and SetOpacity each change a separate term, and Update combines them. Appear,
 * Dissolve and Loom are coroutines meant to be yielded on, while SetPressure, Flinch and Lunge
 * start tweens and return at once.
 */
using DG.Tweening;
using UnityEngine;

namespace Jam.Duel
{
    /// Параметрическая тень. Как она двигается, решает сцена через SetPressure();
    /// сама тень только дышит, моргает и реагирует на попадание.
    public class ShadowCreature : MonoBehaviour
    {
        public Transform body;
        public Transform head;
        public Renderer[] eyes;
        public Renderer[] shadowParts;

        Color _eyeColor = new(0.85f, 0.9f, 1f);
        float _eyeBase = 2.4f;
        float _pressure; // 0 далеко, 1 в лицо

        Vector3 _rootPos, _bodyScale, _headPos;
        float _eyeMul = 1f;
        float _blink = 1f;

        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        MaterialPropertyBlock _mpbField;
        /// <summary>
        /// One property block is created on first use and shared by all eye and shadow renderers.
        /// Each write first reads that renderer's own block into it.
        /// </summary>
        MaterialPropertyBlock _mpb => _mpbField ??= new MaterialPropertyBlock();

        float _nextBlink;

        void Start()
        {
            _rootPos = transform.localPosition;
            if (body != null) _bodyScale = body.localScale;
            if (head != null) _headPos = head.localPosition;
            // Base eye intensity comes from the first eye's shared material, so tuning that
            // material changes the idle glow.
            if (eyes.Length > 0) _eyeBase = eyes[0].sharedMaterial.GetFloat(IntensityId);
            _nextBlink = Time.time + UnityEngine.Random.Range(2f, 5f);
        }

        void Update()
        {
            float t = Time.time;
            // вдох и выдох
            float breathe = Mathf.Sin(t * 0.9f) * 0.5f + 0.5f;
            if (body != null)
            {
                // breathe runs from 0 to 1, so the body swells up to 1.5% wider and 2% taller than
                // its recorded scale.
                body.localScale = new Vector3(
                    _bodyScale.x * (1f + breathe * 0.015f),
                    _bodyScale.y * (1f + breathe * 0.02f),
                    _bodyScale.z);
            }
            // голова покачивается чуть несимметрично, как у живого
            if (head != null)
            {
                // Two slow sine waves at different frequencies drive the sideways and depth sway,
                // and the vertical part follows the breathing.
                head.localPosition = _headPos + new Vector3(
                    Mathf.Sin(t * 0.37f) * 0.006f,
                    breathe * 0.008f,
                    Mathf.Sin(t * 0.23f) * 0.004f);
            }
            // моргание
            if (t > _nextBlink)
            {
                // A blink closes in 0.06 s and reopens in 0.12 s. The sequence is targeted at this
                // component, so DOTween.Kill(this) cancels an unfinished blink before a new one
                // starts.
                _nextBlink = t + UnityEngine.Random.Range(2.5f, 6f);
                DOTween.Kill(this);
                DOTween.Sequence().SetTarget(this)
                    .Append(DOTween.To(() => _blink, x => _blink = x, 0f, 0.06f))
                    .Append(DOTween.To(() => _blink, x => _blink = x, 1f, 0.12f));
            }
            // глаза пульсируют вместе с телом, с небольшим рандомом
            float flicker = 0.9f + 0.1f * Mathf.PerlinNoise(t * 3f, 0.5f);
            // Example: base 2.4, no pulse, eyes open, flicker 0.95 and full opacity give 2.4 *
            // 0.95 = 2.28. A fully closed blink or zero opacity takes the intensity to 0.
            foreach (var e in eyes)
            {
                if (e == null) continue;
                e.GetPropertyBlock(_mpb);
                _mpb.SetFloat(IntensityId, _eyeBase * _eyeMul * _blink * flicker * _opacity);
                _mpb.SetColor(ColorId, _eyeColor);
                e.SetPropertyBlock(_mpb);
            }
        }

        float _opacity = 1f;

        public void SetOpacity(float o)
        {
            // Opacity also scales eye intensity through Update. The shadow parts themselves peak
            // at 0.97.
            _opacity = o;
            foreach (var r in shadowParts)
            {
                if (r == null) continue;
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(OpacityId, 0.97f * o);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// приближение к игроку; k от 0 до 1
        public void SetPressure(float k)
        {
            // At full pressure the root settles 0.08 back along local Z from rest and 0.01 up.
            // Killing without completing lets the new move start from wherever the last one
            // stopped.
            _pressure = Mathf.Clamp01(k);
            transform.DOKill(false);
            transform.DOLocalMove(_rootPos + new Vector3(0f, 0.01f * _pressure, -0.08f * _pressure), 1.2f)
                .SetEase(Ease.InOutSine);
        }

        /// резкая реакция на попадание: отшатывается, глаза вспыхивают
        public void Flinch(float strength = 1f)
        {
            strength = Mathf.Clamp(strength, 0.3f, 2f);
            // Completing running transform tweens first, including a pressure move, means the
            // punch starts from a settled position. Strength 1 punches 0.05 along Z and pulses the
            // eyes to 2.2.
            transform.DOComplete(false);
            transform.DOPunchPosition(new Vector3(0f, 0.01f, 0.05f) * strength, 0.6f, 6, 0.6f);
            EyePulse(1f + 1.2f * strength, 0.5f);
        }

        /// и снова в лицо
        public void Lunge()
        {
            transform.DOKill(false);
            // The sequence is targeted at the transform, so later DOKill or DOComplete calls on it
            // also stop the lunge. It darts in over 0.25 s, holds for 0.35 s and returns to rest
            // over 0.8 s.
            DOTween.Sequence().SetTarget(transform)
                .Append(transform.DOLocalMove(_rootPos + new Vector3(0, 0.02f, -0.07f), 0.25f).SetEase(Ease.OutCubic))
                .AppendInterval(0.35f)
                .Append(transform.DOLocalMove(_rootPos, 0.8f).SetEase(Ease.InOutSine));
            EyePulse(1.8f, 0.9f);
        }

        void EyePulse(float peak, float duration)
        {
            // The id carries the instance id, so only this creature's previous pulse is killed.
            // The multiplier rises to the peak in 0.1 s and then eases back to 1.
            DOTween.Kill("eyes" + GetInstanceID());
            DOTween.Sequence().SetId("eyes" + GetInstanceID())
                .Append(DOTween.To(() => _eyeMul, x => _eyeMul = x, peak, 0.1f))
                .Append(DOTween.To(() => _eyeMul, x => _eyeMul = x, 1f, duration).SetEase(Ease.OutSine));
        }

        public System.Collections.IEnumerator Appear(bool boss)
        {
            transform.DOKill(false);
            // The figure starts 0.15 along local Z from rest, invisible, and slides back as it
            // fades in. A boss is scaled to 1.12 and gets a different eye colour.
            transform.localPosition = _rootPos + new Vector3(0f, 0f, 0.15f);
            transform.localScale = Vector3.one * (boss ? 1.12f : 1f);
            _pressure = 0f;
            _eyeColor = boss ? new Color(1f, 0.38f, 0.18f) : new Color(0.85f, 0.9f, 1f);
            SetOpacity(0f);
            var fx = Fx.FxManager.I;
            if (fx != null && body != null)
            {
                for (int i = 0; i < 10; i++)
                    fx.Smoke(body.position + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.2f, 0.8f), 0f),
                        1, 0.16f, Vector3.down * 0.04f, 0.7f);
            }
            float o = 0f;
            transform.DOLocalMove(_rootPos, 1.6f).SetEase(Ease.OutCubic);
            // The coroutine waits on the 1.6 s fade, which matches the move, before the final eye
            // pulse.
            yield return DOTween.To(() => o, x => { o = x; SetOpacity(x); }, 1f, 1.6f).SetEase(Ease.InOutSine).WaitForCompletion();
            EyePulse(2f, 0.8f);
        }

        public System.Collections.IEnumerator Dissolve()
        {
            var fx = Fx.FxManager.I;
            float o = 1f;
            // The fade runs 2.4 s, and the loop below lasts the same time, emitting one smoke call
            // per frame, so the puff count depends on frame rate.
            DOTween.To(() => o, x => { o = x; SetOpacity(x); }, 0f, 2.4f).SetEase(Ease.InCubic);
            float t = 0f;
            while (t < 2.4f)
            {
                if (fx != null && body != null)
                    fx.Smoke(body.position + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.2f, 0.75f), 0f),
                        1, 0.12f, Vector3.up * 0.15f, 0.8f);
                t += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(0.3f);
        }

        public System.Collections.IEnumerator Loom()
        {
            transform.DOKill(false);
            EyePulse(3f, 3f);
            // Drives the figure 0.45 along local Z and 0.05 up with an accelerating ease, and does
            // not return it to rest.
            yield return transform.DOLocalMove(_rootPos + new Vector3(0, 0.05f, -0.45f), 2.6f).SetEase(Ease.InCubic).WaitForCompletion();
        }
    }
}
