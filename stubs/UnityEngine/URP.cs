// Stand-in for Unity's render pipeline core and URP, written for this game: volumes, their profiles and the
// post-processing components it touches, the pipeline asset and the camera's URP data. Nothing is rendered; the
// values are kept and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        internal abstract void CopyFrom(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T _value;
        public VolumeParameter(T value) { _value = value; }
        public virtual T value { get => _value; set => _value = value; }
        /// <summary>
        /// This only sets the value. Unity's Override also marks the parameter's overrideState
        /// true, and that state does not exist here.
        /// </summary>
        public void Override(T x) { value = x; }
        internal override void CopyFrom(VolumeParameter other)
        {
            var o = (VolumeParameter<T>)other;
            _value = o._value;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) : base(value) { }
    }

    public class ClampedIntParameter : VolumeParameter<int>
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max) : base(value) { this.min = min; this.max = max; }
        public override int value { get => _value; set => _value = Mathf.Clamp(value, min, max); }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
        public override float value { get => _value; set => _value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // The component's parameters: its public VolumeParameter fields, in declaration order.
        internal IEnumerable<VolumeParameter> parameters => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).Select(f => (VolumeParameter)f.GetValue(this));
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // Parameters keep no override state (nothing reads it), so overrides changes nothing.
        public T Add<T>(bool overrides) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c != null && c.GetType() == typeof(T));

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            var c = components.Find(x => x != null && x.GetType() == typeof(T));
            component = (T)c;
            return c != null;
        }

        // A deep copy: new component instances holding the same parameter values.
        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + " (Instance)";
            foreach (var c in components)
            {
                if (c == null) continue;
                var n = (VolumeComponent)CreateInstance(c.GetType());
                n.active = c.active;
                foreach (var (dst, src) in n.parameters.Zip(c.parameters)) dst.CopyFrom(src);
                copy.components.Add(n);
            }
            return copy;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        VolumeProfile _profile;

        // The first read gives this volume its own copy, so changes leave the shared profile alone.
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null)
                    _profile = sharedProfile != null ? sharedProfile.Copy() : ScriptableObject.CreateInstance<VolumeProfile>();
                return _profile;
            }
        }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset _pipeline;

        // The project renders with URP: one shared UniversalRenderPipelineAsset.
        public static RenderPipelineAsset currentRenderPipeline =>
            _pipeline ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public ClampedIntParameter maxIterations = new ClampedIntParameter(6, 2, 8);
    }

    public sealed class DepthOfField : VolumeComponent { }
    public sealed class FilmGrain : VolumeComponent { }
    public sealed class ChromaticAberration : VolumeComponent { }
    public sealed class LensDistortion : VolumeComponent { }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float _renderScale = 1f;
        public float renderScale { get => _renderScale; set => _renderScale = Mathf.Clamp(value, 0.1f, 2f); }
    }
}
