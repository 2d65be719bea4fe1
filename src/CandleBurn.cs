using UnityEngine;
using DG.Tweening;

namespace Jam
{
    /// <summary>
    /// Burn-down tells time: the wax visibly shrinks and the flame - with the candle's own light -
    /// rides down it. Scale is height; the movers drop by the lost fraction of the wax's height.
    /// </summary>
    public class CandleBurn : MonoBehaviour
    {
        public Transform wax;
        /// <summary>Things that must ride down with the flame: flame mesh, light, glow.</summary>
        public Transform[] movers;
        public CandleFlicker flicker;

        public float waxHeight = 0.075f;
        [Range(0.05f, 1f)] public float minHeight = 0.22f;

        Vector3 _waxScale;
        Vector3[] _moverBase;
        float _height = 1f;

        void Awake()
        {
            // wax and every mover must be assigned before Awake.
            _waxScale = wax.localScale;
            _moverBase = new Vector3[movers.Length];
            for (int i = 0; i < movers.Length; i++)
                _moverBase[i] = movers[i].localPosition;
        }

        public Tween SetRemaining(float remaining01, float duration)
        {
            // Remaining time is clamped to 0..1 and never shrinks the wax below minHeight;
            // remaining 0 gives 0.22.
            float target = Mathf.Lerp(minHeight, 1f, Mathf.Clamp01(remaining01));
            // Kills the previous tween on this target so two burns never fight over _height.
            DOTween.Kill(this);
            return DOTween.To(() => _height, Apply, target, duration).SetEase(Ease.InOutSine).SetTarget(this);
        }

        void Apply(float h)
        {
            _height = h;
            wax.localScale = new Vector3(_waxScale.x, _waxScale.y * h, _waxScale.z);
            // With h 0.5 and waxHeight 0.075, everything drops 0.0375 m.
            float drop = (1f - h) * waxHeight;
            for (int i = 0; i < movers.Length; i++)
                movers[i].localPosition = _moverBase[i] - new Vector3(0f, drop, 0f);
            // The light goes through the flicker offset because CandleFlicker rewrites the light
            // position every Update.
            if (flicker != null) flicker.lightYOffset = -drop;
        }
    }
}
