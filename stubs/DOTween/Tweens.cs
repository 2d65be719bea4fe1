// Stand-in for DOTween, written for this game: the tween core (Tween, Tweener, Sequence, DOTween.To/Sequence/Kill,
// the eases, the settings chain) and the manager that advances top-level tweens on UnityEngine.PlayerLoop.AfterUpdate.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
    public delegate void TweenCallback();

    /// <summary>
    /// This stub's Ease has only nine values; DOTween's enum has many more, such as the Expo,
    /// Elastic and Circ families.
    /// </summary>
    public enum Ease { Linear, OutSine, InOutSine, OutQuad, InCubic, OutCubic, InBack, OutBack, OutBounce }
    /// <summary>
    /// DOTween also has LoopType.Incremental, which this stub lacks.
    /// </summary>
    public enum LoopType { Restart, Yoyo }

    public abstract class Tween
    {
        const float Eps = 1e-5f; // frame steps summed in float may land a hair short of the end
        internal object target, id;
        internal float delay, duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal Sequence owner;
        internal bool active = true, done, started, independent; // independent: runs on unscaled time
        internal float lastTime = -1f;
        double _elapsed;
        int _cycle = -1;

        protected Tween() => TweenManager.Add(this);

        // Length of all loops; an endless loop counts once when placed in a sequence.
        internal float Span => duration * Math.Max(loops, 1);

        public CustomYieldInstruction WaitForCompletion() => new TweenWait(this);

        public void Kill(bool complete)
        {
            if (!active) return;
            if (complete) Complete();
            active = false;
        }

        // Jumps to the end (an endless loop: the end of its first forward cycle) and fires OnComplete.
        public void Complete(bool withCallbacks = true)
        {
            if (!active || owner != null) return;
            bool mute = TweenManager.mute;
            TweenManager.mute = mute || !withCallbacks;
            try { Goto(Span, true); }
            finally { TweenManager.mute = mute; }
            active = false;
        }

        protected abstract void Startup();
        protected abstract void Evaluate(float time);
        protected virtual void NewCycle() { }

        internal void Step(float dt)
        {
            if (target is UnityEngine.Object o && o == null) { active = false; return; } // safe mode
            _elapsed += dt;
            if (_elapsed < delay) return;
            Goto((float)(_elapsed - delay));
            if (done) active = false;
        }

        // t: time past the delay, across all loops.
        internal void Goto(float t, bool force = false)
        {
            if (!started) { started = true; Startup(); }
            bool end = force || loops >= 0 && t >= Span - Eps;
            int cycle = end ? Math.Max(loops, 1) - 1 : duration > 0 ? (int)(t / duration) : 0;
            float local = end ? duration : Math.Clamp(t - cycle * duration, 0f, duration);
            if (cycle != _cycle)
            {
                if (_cycle >= 0) NewCycle();
                _cycle = cycle;
            }
            if (loopType == LoopType.Yoyo && cycle % 2 == 1) local = duration - local;
            lastTime = t;
            Evaluate(local);
            if (end && !done && active)
            {
                done = true;
                if (!TweenManager.mute) onComplete?.Invoke();
            }
        }

        sealed class TweenWait : CustomYieldInstruction
        {
            readonly Tween _t;
            internal TweenWait(Tween t) => _t = t;
            public override bool keepWaiting => _t.active && !_t.done;
        }
    }

    // A tween over one value: startup reads the start value, apply writes the value for an eased 0..1 position.
    public class Tweener : Tween
    {
        readonly Action _startup;
        readonly Action<float> _apply;

        internal Tweener(float duration, Action startup, Action<float> apply)
        {
            this.duration = duration;
            _startup = startup;
            _apply = apply;
        }

        protected override void Startup() => _startup?.Invoke();
        protected override void Evaluate(float time) => _apply(Eases.Eval(ease, duration > 0 ? time / duration : 1f));
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween t)> _items = new List<(float, Tween)>();
        float _lastAt;

        internal Sequence() => ease = Ease.Linear;

        public Sequence Append(Tween t)
        {
            _lastAt = duration;
            return Add(duration, t);
        }

        public Sequence Join(Tween t) => Add(_lastAt, t);

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback) => Add(duration, new CallbackTween(callback));

        Sequence Add(float at, Tween t)
        {
            if (t == null || t.owner != null || !t.active || t == this) return this;
            TweenManager.Adopt(t, this);
            _items.Add((at, t));
            duration = Math.Max(duration, at + t.delay + t.Span);
            return this;
        }

        protected override void Startup() { }

        protected override void NewCycle()
        {
            foreach (var (_, t) in _items)
            {
                t.lastTime = -1f;
                t.done = false;
            }
        }

        // Children run in insertion order, each only once reached (so it reads its start value then) and only
        // when its clamped time moved (a finished child is not rewritten every frame).
        protected override void Evaluate(float time)
        {
            if (duration > 0) time = Eases.Eval(ease, time / duration) * duration;
            for (int i = 0; i < _items.Count && active; i++)
            {
                var (at, t) = _items[i];
                float rel = time - at - t.delay;
                if (!t.active || rel < 0 && !t.started) continue;
                float ct = Math.Clamp(rel, 0f, t.Span);
                if (ct != t.lastTime) t.Goto(ct);
            }
        }

        sealed class CallbackTween : Tween
        {
            readonly TweenCallback _cb;
            internal CallbackTween(TweenCallback cb) => _cb = cb;
            protected override void Startup() { }
            protected override void Evaluate(float time)
            {
                if (!TweenManager.mute) _cb?.Invoke();
            }
        }
    }

    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float from = 0f;
            return new Tweener(duration, () => from = getter(), p => setter(from * (1f - p) + endValue * p));
        }

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
        {
            int from = 0;
            return new Tweener(duration, () => from = getter(), p => setter((int)Math.Round(from + (double)(endValue - from) * p)));
        }

        public static Sequence Sequence() => new Sequence();
        public static int Kill(object targetOrId) => TweenManager.Kill(targetOrId, false);
        public static int Complete(object targetOrId) => TweenManager.Kill(targetOrId, true, true);
        public static int KillAll() => TweenManager.Kill(null, false);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.independent = isIndependentUpdate; return t; }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }
    }

    internal static class TweenManager
    {
        static readonly List<Tween> _tweens = new List<Tween>();
        internal static bool mute; // set while completing without callbacks

        static TweenManager() => PlayerLoop.AfterUpdate += Update;

        internal static void Add(Tween t) => _tweens.Add(t);

        internal static void Adopt(Tween t, Sequence s)
        {
            t.owner = s;
            _tweens.Remove(t);
        }

        // Iterates over a copy: callbacks may kill or create tweens.
        static void Update()
        {
            float dt = Time.deltaTime;
            foreach (var t in _tweens.ToArray())
                if (t.active) t.Step(t.independent ? Time.unscaledDeltaTime : dt);
            _tweens.RemoveAll(t => !t.active);
        }

        // Matches the target by reference or the id by value; null matches every top-level tween.
        internal static int Kill(object key, bool complete, bool completeOnly = false, bool withCallbacks = true)
        {
            int n = 0;
            foreach (var t in _tweens.ToArray())
            {
                if (!t.active || key != null && !ReferenceEquals(t.target, key) && !Equals(t.id, key)) continue;
                n++;
                if (completeOnly) t.Complete(withCallbacks);
                else t.Kill(complete);
            }
            return n;
        }
    }

    internal static class Eases
    {
        const float C1 = 1.70158f, C3 = C1 + 1f;

        internal static float Eval(Ease e, float p)
        {
            if (p <= 0f) return 0f;
            if (p >= 1f) return 1f;
            float q = 1f - p;
            switch (e)
            {
                case Ease.Linear: return p;
                case Ease.OutSine: return MathF.Sin(p * MathF.PI / 2f);
                case Ease.InOutSine: return (1f - MathF.Cos(p * MathF.PI)) / 2f;
                case Ease.OutQuad: return 1f - q * q;
                case Ease.InCubic: return p * p * p;
                case Ease.OutCubic: return 1f - q * q * q;
                case Ease.InBack: return p * p * (C3 * p - C1);
                case Ease.OutBack: return 1f - q * q * (C3 * q - C1);
                case Ease.OutBounce: return Bounce(p);
                default: return p;
            }
        }

        static float Bounce(float p)
        {
            const float n = 7.5625f, d = 2.75f;
            if (p < 1f / d) return n * p * p;
            if (p < 2f / d) { p -= 1.5f / d; return n * p * p + 0.75f; }
            if (p < 2.5f / d) { p -= 2.25f / d; return n * p * p + 0.9375f; }
            p -= 2.625f / d;
            return n * p * p + 0.984375f;
        }
    }
}
