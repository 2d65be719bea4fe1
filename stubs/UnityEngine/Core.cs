// Stand-in for Unity's core, written for this game: objects and components, the transform hierarchy,
// the MonoBehaviour life cycle, coroutines, time, scenes and the few settings the scripts read. The frame
// loop runs headless: PlayerLoop.Frame is called by the stand-in player (stubs/Player) and by the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int s_nextId;
        int _id = ++s_nextId;
        internal bool _destroyed;
        string _name;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        // A destroyed object equals null and is false, as in Unity.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Dead(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object o, float t = 0f) { if (!Dead(o)) PlayerLoop.s_destroys.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.DestroyNow(); }
        internal virtual void DestroyNow() => _destroyed = true;

        /// <summary>
        /// Components are copied field by field, so a field that referred to the original's own
        /// children or components still refers to those, where Unity points such references at the
        /// matching parts of the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var c = Clone(original, parent);
            c.SetActive(original.activeSelf);
            return c;
        }

        static GameObject Clone(GameObject o, Transform parent)
        {
            var c = new GameObject(o.name) { tag = o.tag };
            c.SetActive(false);
            c.transform.SetParent(parent, false);
            c.transform.localPosition = o.transform.localPosition;
            c.transform.localRotation = o.transform.localRotation;
            c.transform.localScale = o.transform.localScale;
            foreach (var comp in o._components.Where(x => x is not Transform))
            {
                var k = (Component)comp.MemberwiseClone();
                k._id = ++s_nextId;
                k.gameObject = c;
                if (k is MonoBehaviour mb) mb.ResetLife();
                c.Attach(k);
            }
            foreach (Transform ch in o.transform) Clone(ch.gameObject, c.transform).SetActive(ch.gameObject.activeSelf);
            return c;
        }

        /// <summary>
        /// The sort mode is ignored here: results come in the order the game objects were created,
        /// then in each object's component order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            PlayerLoop.s_objects.Where(g => !g._destroyed && g.activeInHierarchy)
                .SelectMany(g => g._components).OfType<T>().Where(c => !c._destroyed).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        bool _activeSelf = true;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is kept as a tag in this stub, where Unity rejects a tag that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Make(tt);
            _components.Add(transform);
            PlayerLoop.s_objects.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        Component Make(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
                var old = transform;
                var nt = (Transform)Make(t);
                nt.TakeOver(old);
                _components[_components.IndexOf(old)] = nt;
                transform = nt;
                old._destroyed = true;
                nt.OnParentChanged();
                return nt;
            }
            return Attach(Make(t));
        }

        internal Component Attach(Component c)
        {
            _components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.s_behaviours.Add(mb);
                mb.Refresh();
            }
            return c;
        }

        public T GetComponent<T>() => _components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject g, List<T> list, bool inactive)
        {
            if (g._destroyed || (!inactive && !g.activeInHierarchy)) return;
            list.AddRange(g._components.Where(c => !c._destroyed).OfType<T>());
            foreach (Transform ch in g.transform) Collect(ch.gameObject, list, inactive);
        }

        public void SetActive(bool on)
        {
            if (_activeSelf == on) return;
            _activeSelf = on;
            RefreshTree();
        }

        internal void RefreshTree()
        {
            foreach (var c in _components.ToArray()) if (c is MonoBehaviour mb) mb.Refresh();
            foreach (Transform ch in transform) ch.gameObject.RefreshTree();
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform ch in transform) ch.gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) if (c is not Transform) c.DestroyNow();
            _destroyed = transform._destroyed = true;
            transform.Detach();
            PlayerLoop.s_objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        protected internal virtual void OnAttached() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform destroys its whole GameObject in this stub, where Unity
            // refuses to destroy a Transform and logs an error.
            if (this is Transform && !gameObject._destroyed) { gameObject.DestroyNow(); return; }
            if (this is MonoBehaviour mb) mb.Retire();
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; if (this is MonoBehaviour mb) mb.Refresh(); }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;
        readonly List<Coroutine> _routines = new();
        Dictionary<string, MethodInfo> _messages;

        internal void ResetLife() { _awoken = _live = _started = false; }

        internal object Call(string message)
        {
            _messages ??= PlayerLoop.Messages(GetType());
            if (!_messages.TryGetValue(message, out var m)) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { PlayerLoop.Fail(e.InnerException); }
            return null;
        }

        // Awake once the object is active, then OnEnable / OnDisable as enabled and active change.
        internal void Refresh()
        {
            bool active = !_destroyed && gameObject.activeInHierarchy;
            if (active && !_awoken) { _awoken = true; Call("Awake"); active = !_destroyed && gameObject.activeInHierarchy; }
            bool live = active && enabled;
            if (live && !_live) { _live = true; Call("OnEnable"); }
            else if (!live && _live) { _live = false; Call("OnDisable"); }
            // Deactivating the object stops its coroutines; disabling the script does not.
            if (!active) _routines.Clear();
        }

        internal void Retire()
        {
            if (_live) { _live = false; Call("OnDisable"); }
            if (_awoken) Call("OnDestroy");
            _routines.Clear();
            PlayerLoop.s_behaviours.Remove(this);
        }

        internal void Begin()
        {
            _started = true;
            if (Call("Start") is IEnumerator e) StartCoroutine(e);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (_destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(routine);
            _routines.Add(c);
            c.Step(true);
            if (c.done) _routines.Remove(c);
            return c;
        }


        internal void StepRoutines()
        {
            foreach (var c in _routines.ToArray())
            {
                if (_destroyed) return;
                if (!c.done) c.Step(false);
                if (c.done) _routines.Remove(c);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            so.name = "";
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        readonly List<Transform> _children = new();
        Vector3 _localPosition, _localScale = Vector3.one;
        Quaternion _localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var v = Quaternion.Inverse(_localRotation) * ((_parent == null ? w : _parent.InverseTransformPoint(w)) - _localPosition);
            return Vector3.Scale(v, Inv(_localScale));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        static Vector3 Inv(Vector3 s) => new(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == this) return;
            var (pos, rot, scale) = (position, rotation, lossyScale);
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                _localScale = p == null ? scale : Vector3.Scale(scale, Inv(p.lossyScale));
            }
            OnParentChanged();
            gameObject.RefreshTree();
        }

        protected internal virtual void OnParentChanged() { }

        internal void Detach() { _parent?._children.Remove(this); _parent = null; }

        internal void TakeOver(Transform old)
        {
            (_localPosition, _localRotation, _localScale) = (old._localPosition, old._localRotation, old._localScale);
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var c in old._children) { c._parent = this; _children.Add(c); }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    // A running coroutine: a stack of iterators, so a nested IEnumerator runs to its end first.
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new();
        object _wait;
        double _until;
        int _frame = -1;
        internal bool done;

        internal Coroutine(IEnumerator e) => _stack.Push(e);

        bool Ready() => _wait switch
        {
            WaitForSeconds => Time.time >= _until,
            WaitForSecondsRealtime => Time.realtimeSinceStartupAsDouble >= _until,
            Coroutine c => c.done,
            _ => true,
        };

        internal void Step(bool first)
        {
            // Resumes at most once a frame, and never in the frame it was started in.
            if (!first && (_frame == Time.frameCount || !Ready())) return;
            _frame = Time.frameCount;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { PlayerLoop.Fail(e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                _wait = top.Current;
                if (_wait is IEnumerator nested) { _stack.Push(nested); continue; }
                _until = _wait is WaitForSeconds w ? Time.time + w.seconds
                    : _wait is WaitForSecondsRealtime r ? Time.realtimeSinceStartupAsDouble + r.seconds : 0;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        static double s_time, s_unscaled, s_real;
        public static float time => (float)s_time;
        public static float unscaledTime => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_real;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // There is no timeScale and no cap on the step: scaled, unscaled and real time all
            // advance by the same dt, so realtimeSinceStartupAsDouble follows the frames rather
            // than the wall clock as it does in Unity.
            deltaTime = dt;
            s_time += deltaTime;
            s_unscaled += dt;
            s_real += dt;
        }
    }

    public enum RuntimePlatform { LinuxPlayer, WebGLPlayer }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        // The player sets it: --webgl runs the game as the WebGL player.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Only stored; the loop never reads it, so unlike Unity, setting it does not change the
        /// frame rate, and frames come at the player's fixed step.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Only stored; unlike Unity, it has no effect on the frame rate.
        /// </summary>
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 and fullScreen only stores its value, unlike Unity,
        /// which reports the real window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class Debug
    {
        public static void LogError(object m) => Console.Error.WriteLine("error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public class ExecuteAlways : Attribute { }
    public class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }

    // The frame loop of the headless player.
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<(Object o, float at)> s_destroys = new();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new();
        static readonly string[] s_names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static int s_sceneToLoad = -1;

        public static event Action AfterUpdate;
        // Exceptions thrown by the game's scripts; Unity logs them and goes on, and so does this loop.
        public static readonly List<Exception> Errors = new();

        internal static void Fail(Exception e) { Errors.Add(e); Debug.LogException(e); }

        internal static Dictionary<string, MethodInfo> Messages(Type t)
        {
            if (s_messages.TryGetValue(t, out var d)) return d;
            d = new Dictionary<string, MethodInfo>();
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var n in s_names)
                for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                {
                    // Only these seven parameterless messages are ever found and called, so
                    // FixedUpdate, OnValidate, and the collision, trigger, mouse and application
                    // messages that Unity sends never run here.
                    var m = k.GetMethod(n, f | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { d[n] = m; break; }
                }
            return s_messages[t] = d;
        }

        // Unity's start-up: the RuntimeInitializeOnLoadMethod methods by load type, around loading scene 0.
        public static void Start(Assembly game)
        {
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            // An exception from one of these methods reaches the caller wrapped in
            // TargetInvocationException and stops the start-up, where Unity logs it and goes on.
            void Run(RuntimeInitializeLoadType t) { foreach (var x in methods.Where(x => x.a.loadType == t)) x.m.Invoke(null, null); }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Run(RuntimeInitializeLoadType.BeforeSplashScreen);
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadScene(0);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        internal static void RequestScene(int index) => s_sceneToLoad = index;

        // Destroys every object of the scene, then loads it again: the scene itself is built by sceneLoaded's handlers.
        public static void LoadScene(int index)
        {
            // There is no DontDestroyOnLoad in this stub: every root object goes, and its children
            // with it.
            foreach (var g in s_objects.ToArray()) if (g.transform.parent == null) g.DestroyNow();
            s_destroys.Clear();
            SceneManagement.SceneManager.Loaded(index);
        }

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            foreach (var b in s_behaviours.ToArray()) if (b._live && !b._started && !b._destroyed) b.Begin();
            foreach (var b in s_behaviours.ToArray()) if (b._live && b._started && !b._destroyed) b.Call("Update");
            try { AfterUpdate?.Invoke(); }
            catch (Exception e) { Fail(e); }
            foreach (var b in s_behaviours.ToArray()) if (!b._destroyed) b.StepRoutines();
            foreach (var b in s_behaviours.ToArray()) if (b._live && b._started && !b._destroyed) b.Call("LateUpdate");
            var due = s_destroys.Where(d => d.at <= Time.time).ToList();
            s_destroys.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) Object.DestroyImmediate(d.o);
            if (s_sceneToLoad >= 0) { int i = s_sceneToLoad; s_sceneToLoad = -1; LoadScene(i); }
        }
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : System.Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Only the build index is kept; unlike Unity's Scene, this one has no name, path or root
        /// objects.
        /// </summary>
        public int buildIndex { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        static Scene s_active;
        public static event System.Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => s_active;
        // As in Unity, the scene is loaded at the end of the frame.
        public static void LoadScene(int buildIndex) => PlayerLoop.RequestScene(buildIndex);

        internal static void Loaded(int index)
        {
            s_active = new Scene { buildIndex = index };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
