// Stand-in for Unity written for this game: shaders and their property ids, materials, property blocks,
// renderers and their bounds, textures, sprites, lights, cameras (perspective projection), particle systems and
// GameObject.CreatePrimitive. Nothing is drawn: values set are kept and read back, particles are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Cube, Quad }
    public enum LightType { Spot, Point }
    public enum LightShadows { None, Soft }

    public partial class GameObject
    {
        // Only the shapes the game builds; each gets the renderer box and collider of Unity's primitive mesh.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Sphere && type != PrimitiveType.Cube && type != PrimitiveType.Quad)
                throw new NotSupportedException("CreatePrimitive(" + type + ") is not in this stand-in");
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().localBounds =
                new Bounds(Vector3.zero, type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one);
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().quad = true;
            return go;
        }
    }

    // Shader property values keyed by property id, shared by Material, MaterialPropertyBlock and Renderer.
    internal sealed class PropertyMap : Dictionary<int, object>
    {
        public PropertyMap() { }
        public PropertyMap(PropertyMap m) : base(m) { }
        public T Get<T>(int id) => TryGetValue(id, out var v) && v is T t ? t : default;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new();
        static readonly Dictionary<string, Shader> _shaders = new();
        static readonly Dictionary<int, float> _globals = new();

        Shader() { }

        // Locked: static field initialisers in several classes may ask at once.
        public static int PropertyToID(string name)
        {
            lock (_ids) return _ids.TryGetValue(name, out var id) ? id : _ids[name] = _ids.Count + 1;
        }

        // Any name is found (there are no shader assets here); the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name that no shader has; here no lookup can
            // fail.
            if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
    }

    public class Material : Object
    {
        readonly PropertyMap _p;
        public Shader shader;

        // A new material starts with its shader's white main colour.
        public Material(Shader shader) { this.shader = shader; _p = new PropertyMap(); color = Color.white; }

        // URP shaders mark _BaseColor as the main colour; others use Unity's default.
        int Main() => Shader.PropertyToID(shader != null && shader.name.StartsWith("Universal Render Pipeline/")
            ? "_BaseColor" : "_Color");

        /// <summary>
        /// This property has only a setter. Unity's Material.color can also be read back.
        /// </summary>
        public Color color { set => SetColor(Main(), value); }
        public void SetFloat(int nameID, float value) => _p[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _p.Get<float>(nameID);
        public void SetColor(int nameID, Color value) => _p[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyMap _p = new();

        public void SetFloat(int nameID, float value) => _p[nameID] = value;
        public void SetColor(int nameID, Color value) => _p[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _p[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _p[nameID] = value;
        public float GetFloat(int nameID) => _p.Get<float>(nameID);
    }

    public class Renderer : Component
    {
        PropertyMap _block = new();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds localBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Bounds bounds => WorldBox(transform, localBounds.center, localBounds.size);

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties._p = new PropertyMap(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            _block = properties != null ? new PropertyMap(properties._p) : new PropertyMap();

        // World axis-aligned box around a local box (centre c, size s) carried through t.
        internal static Bounds WorldBox(Transform t, Vector3 c, Vector3 s)
        {
            Vector3 min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                var w = t.TransformPoint(c + new Vector3(((i & 1) - 0.5f) * s.x, ((i >> 1 & 1) - 0.5f) * s.y, ((i >> 2 & 1) - 0.5f) * s.z));
                if (i == 0) { min = max = w; continue; }
                min = new Vector3(MathF.Min(min.x, w.x), MathF.Min(min.y, w.y), MathF.Min(min.z, w.z));
                max = new Vector3(MathF.Max(max.x, w.x), MathF.Max(max.y, w.y), MathF.Max(max.z, w.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The width and height are dropped, and the texture has no size to read back. Unity's
        /// Texture2D keeps them as width and height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public class Sprite : Object
    {
        Sprite() { }
        /// <summary>
        /// The texture, rect and pivot are ignored, so every sprite is blank. Unity's sprite keeps
        /// its texture, rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    // Perspective camera looking along its transform's forward, over the whole screen (pixel (0,0) bottom-left).
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f;
        public bool allowMSAA = true;

        /// <summary>
        /// Here this is read-only and always follows Screen. Unity's Camera.aspect can also be set,
        /// and the camera then keeps that ratio.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        float TanHalfFov => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

        // The ray starts on the near plane, as Unity's does; z of the input is ignored.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float ty = TanHalfFov;
            var local = new Vector3((pos.x / Screen.width * 2f - 1f) * ty * aspect, (pos.y / Screen.height * 2f - 1f) * ty, 1f);
            var d = transform.TransformDirection(local);
            return new Ray(transform.position + d * nearClipPlane, d);
        }

        // z is the distance along the camera's forward (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var l = transform.InverseTransformDirection(position - transform.position);
            float ty = TanHalfFov;
            return new Vector3((l.x / (l.z * ty * aspect) + 1f) * 0.5f * Screen.width, (l.y / (l.z * ty) + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    // Particles live in a list in simulation space and are advanced lazily to Time.time whenever they are read or
    // emitted: gravity (gravityModifier) and the velocity limit act on them; noise, colour, size and rotation over
    // lifetime are kept as settings only.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(time) * curveMultiplier : 0f,
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
                _ => constant,
            };
        }

        public struct MinMaxGradient
        {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Modules are classes (structs in Unity) so that `var m = ps.main; m.loop = false;` writes through.
        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startSpeed = 5f, startSize = 1f, startLifetime = 5f, gravityModifier = 0f;
            public int maxParticles = 1000;
        }
        public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public float dampen; public MinMaxCurve limit = 1f; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z = 0.7853982f; }
        public class EmissionModule { public bool enabled = true; }
        public class ShapeModule { public bool enabled = true; }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public Color startColor;
        }

        // Fields left unset fall back to the system's main module, as in Unity.
        public struct EmitParams
        {
            Vector3 _position, _velocity;
            float _startSize, _startLifetime, _rotation;
            Color _startColor;
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasRotation, hasColor;
            public Vector3 position { get => _position; set { _position = value; hasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; hasVelocity = true; } }
            public float startSize { get => _startSize; set { _startSize = value; hasSize = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; hasLifetime = true; } }
            public float rotation { get => _rotation; set { _rotation = value; hasRotation = true; } }
            public Color startColor { get => _startColor; set { _startColor = value; hasColor = true; } }
        }

        readonly List<Particle> _live = new();
        float _simTime;
        bool _playing;
        public int emittedTotal;   // stub-only: particles ever emitted (not counting ones refused at maxParticles)

        public MainModule main { get; } = new();
        public NoiseModule noise { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();

        protected internal override void OnAttached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            _playing = main.playOnAwake;
            _simTime = Time.time;
        }

        void Each(bool withChildren, Action<ParticleSystem> f)
        {
            f(this);
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) if (p != this) f(p);
        }

        public void Play(bool withChildren = true) => Each(withChildren, p => p._playing = true);

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p =>
            {
                p._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._live.Clear();
            });

        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            var m = main;
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && _live.Count < m.maxParticles; i++)
            {
                float life = emitParams.hasLifetime ? emitParams.startLifetime : m.startLifetime.Evaluate(0f, Random.value);
                // Particles emitted without a position or velocity start at the system's origin
                // and move straight along its forward axis. The shape module only holds its
                // enabled flag. In Unity the default cone shape spreads their start points and
                // directions.
                _live.Add(new Particle
                {
                    position = emitParams.hasPosition ? emitParams.position : world ? transform.position : Vector3.zero,
                    velocity = emitParams.hasVelocity ? emitParams.velocity
                        : (world ? transform.forward : new Vector3(0f, 0f, 1f)) * m.startSpeed.Evaluate(0f, Random.value),
                    startLifetime = life, remainingLifetime = life,
                    startSize = emitParams.hasSize ? emitParams.startSize : m.startSize.Evaluate(0f, Random.value),
                    rotation = emitParams.hasRotation ? emitParams.rotation : 0f,
                    startColor = emitParams.hasColor ? emitParams.startColor : Color.white,
                });
                emittedTotal++;
            }
        }

        void Simulate()
        {
            float dt = Time.time - _simTime;
            _simTime = Time.time;
            if (dt <= 0f || _live.Count == 0) return;
            int steps = (int)MathF.Ceiling(dt * 60f);   // 60 Hz sub-steps, so one late read moves particles like frames would
            float h = dt / steps;
            var g = Physics.gravity * main.gravityModifier.Evaluate(0f, 0.5f);
            var lim = limitVelocityOverLifetime;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var p = _live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _live.RemoveAt(i); continue; }
                for (int k = 0; k < steps; k++)
                {
                    p.velocity += g * h;
                    if (lim.enabled)
                    {
                        // Unity's dampen: the share of the speed above the limit removed each (60 Hz) frame.
                        float s = MathF.Sqrt(p.velocity.x * p.velocity.x + p.velocity.y * p.velocity.y + p.velocity.z * p.velocity.z);
                        float l = lim.limit.Evaluate(1f - p.remainingLifetime / p.startLifetime, 0.5f);
                        if (s > l) p.velocity *= (l + (s - l) * (1f - lim.dampen)) / s;
                    }
                    p.position += p.velocity * h;
                }
                _live[i] = p;
            }
        }
    }
}
