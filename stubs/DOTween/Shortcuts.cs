// Stand-in for DOTween, written for this game: the Transform shortcuts the game calls (move, rotate, scale, jump,
// punch, shake), each targeting its transform, and DOKill/DOComplete on any Component.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => TweenManager.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = true) => TweenManager.Kill(target, true, true, withCallbacks);

        public static Tweener DOMove(this Transform t, Vector3 endValue, float duration)
            => To(t, duration, () => t.position, v => t.position = v, endValue);
        public static Tweener DOLocalMove(this Transform t, Vector3 endValue, float duration)
            => To(t, duration, () => t.localPosition, v => t.localPosition = v, endValue);
        /// <summary>
        /// Only the uniform float form of DOScale exists in this stub; DOTween also has a Vector3
        /// overload.
        /// </summary>
        public static Tweener DOScale(this Transform t, float endValue, float duration)
            => To(t, duration, () => t.localScale, v => t.localScale = v, new Vector3(endValue, endValue, endValue));

        public static Tweener DOLocalMoveY(this Transform t, float endValue, float duration)
        {
            float from = 0f;
            return Make(t, duration, () => from = t.localPosition.y, p =>
            {
                var v = t.localPosition;
                t.localPosition = new Vector3(v.x, from * (1f - p) + endValue * p, v.z);
            });
        }

        public static Tweener DORotate(this Transform t, Vector3 endValue, float duration)
            => t.DORotateQuaternion(Quaternion.Euler(endValue.x, endValue.y, endValue.z), duration);
        public static Tweener DORotateQuaternion(this Transform t, Quaternion endValue, float duration)
            => To(t, duration, () => t.rotation, q => t.rotation = q, endValue);
        public static Tweener DOLocalRotateQuaternion(this Transform t, Quaternion endValue, float duration)
            => To(t, duration, () => t.localRotation, q => t.localRotation = q, endValue);

        // Straight to endValue while hopping numJumps parabolas of height jumpPower on top.
        public static Tweener DOJump(this Transform t, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping)
        {
            // DOTween's DOJump returns a Sequence; this stub returns a single Tweener, so
            // Sequence-only calls on its result will not compile.
            Vector3 from = default;
            numJumps = Math.Max(1, numJumps);
            return Make(t, duration, () => from = t.position, p =>
            {
                float h = p * numJumps % 1f;
                var v = Lerp(from, endValue, p);
                t.position = Snap(new Vector3(v.x, v.y + jumpPower * 4f * h * (1f - h), v.z), snapping);
            });
        }

        /// <summary>
        /// DOTween's DOPunchPosition also takes a snapping argument and gives vibrato and
        /// elasticity defaults; this stub has neither.
        /// </summary>
        public static Tweener DOPunchPosition(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            Vector3 from = default;
            return Make(t, duration, () => from = t.localPosition,
                p => t.localPosition = p == 1f ? from : from + punch * Punch(p, vibrato, elasticity));
        }

        public static Tweener DOPunchScale(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            Vector3 from = default;
            return Make(t, duration, () => from = t.localScale,
                p => t.localScale = p == 1f ? from : from + punch * Punch(p, vibrato, elasticity));
        }

        // Punches the local euler angles; the end restores the exact starting rotation.
        public static Tweener DOPunchRotation(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            Quaternion from = default;
            Vector3 euler = default;
            return Make(t, duration, () => { from = t.localRotation; euler = t.localEulerAngles; }, p =>
            {
                var e = euler + punch * Punch(p, vibrato, elasticity);
                t.localRotation = p == 1f ? from : Quaternion.Euler(e.x, e.y, e.z);
            });
        }

        /// <summary>
        /// DOTween's DOShakePosition gives defaults for the arguments after duration; here every
        /// argument is required.
        /// </summary>
        public static Tweener DOShakePosition(this Transform t, float duration, float strength, int vibrato,
            float randomness, bool snapping, bool fadeOut)
        {
            Vector3 from = default;
            Vector3[] path = null;
            return Make(t, duration, () => { from = t.localPosition; path = ShakePath(duration, strength, vibrato, randomness, fadeOut); }, p =>
            {
                float f = Math.Clamp(p, 0f, 1f) * (path.Length - 1);
                int i = Math.Min((int)f, path.Length - 2);
                t.localPosition = p == 1f ? from : Snap(from + Lerp(path[i], path[i + 1], f - i), snapping);
            });
        }

        static Tweener Make(Transform t, float duration, Action startup, Action<float> apply)
            => new Tweener(duration, startup, apply).SetTarget(t);

        static Tweener To(Transform t, float duration, Func<Vector3> get, Action<Vector3> set, Vector3 end)
        {
            Vector3 from = default;
            return Make(t, duration, () => from = get(), p => set(Lerp(from, end, p)));
        }

        static Tweener To(Transform t, float duration, Func<Quaternion> get, Action<Quaternion> set, Quaternion end)
        {
            Quaternion from = default;
            return Make(t, duration, () => from = get(), p => set(Slerp(from, end, p)));
        }

        // Exact at both ends (a*0 + b*1 == b), unlike a + (b - a) * p.
        static Vector3 Lerp(Vector3 a, Vector3 b, float p) => a * (1f - p) + b * p;

        static Vector3 Snap(Vector3 v, bool snap)
            => snap ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;

        // Shortest-arc slerp, unclamped so overshooting eases overshoot the rotation too.
        static Quaternion Slerp(Quaternion a, Quaternion b, float p)
        {
            if (p == 1f) return b;
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w, s = d < 0f ? -1f : 1f;
            d *= s;
            float wa = 1f - p, wb = p;
            if (d < 0.9995f)
            {
                float th = MathF.Acos(d), sin = MathF.Sin(th);
                wa = MathF.Sin(wa * th) / sin;
                wb = MathF.Sin(wb * th) / sin;
            }
            wb *= s;
            float x = wa * a.x + wb * b.x, y = wa * a.y + wb * b.y, z = wa * a.z + wb * b.z, w = wa * a.w + wb * b.w;
            float len = MathF.Sqrt(x * x + y * y + z * z + w * w);
            return new Quaternion(x / len, y / len, z / len, w / len);
        }

        // A decaying oscillation of vibrato half-swings, zero at both ends; the first swing goes towards the punch,
        // the swings back past the start are scaled by elasticity.
        static float Punch(float p, int vibrato, float elasticity)
        {
            float s = MathF.Sin(MathF.PI * Math.Max(1, vibrato) * p) * (1f - p);
            return s < 0f ? s * elasticity : s;
        }

        // Waypoint offsets evenly spaced in time, from zero back to zero: each hop turns from the reverse of the
        // last by up to `randomness` degrees; fadeOut shrinks them towards the end.
        static Vector3[] ShakePath(float duration, float strength, int vibrato, float randomness, bool fadeOut)
        {
            int n = Math.Max(2, (int)MathF.Round(vibrato * duration));
            var path = new Vector3[n + 1];
            var dir = RandomDir();
            for (int i = 1; i < n; i++)
            {
                path[i] = dir * (fadeOut ? strength * (n - i) / n : strength);
                var w = RandomDir();
                var back = dir * -1f;
                var perp = w - back * (back.x * w.x + back.y * w.y + back.z * w.z);
                float len = MathF.Sqrt(perp.x * perp.x + perp.y * perp.y + perp.z * perp.z);
                float a = UnityEngine.Random.value * randomness * MathF.PI / 180f;
                dir = len < 1e-4f ? back : back * MathF.Cos(a) + perp * (MathF.Sin(a) / len);
            }
            return path;
        }

        static Vector3 RandomDir()
        {
            float z = UnityEngine.Random.value * 2f - 1f, a = UnityEngine.Random.value * 2f * MathF.PI, r = MathF.Sqrt(1f - z * z);
            return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
        }
    }
}
