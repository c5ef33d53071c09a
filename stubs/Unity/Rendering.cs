// Stand-in for Unity's lights, animators, renderers, materials, cameras and animation curves (UnityEngine).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's lights, cameras, animators, materials, renderers and animation curves, and
    /// HDRP's light data, keeping only the fields and lookups the tests use.
    /// </summary>
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
        public Color color = new(1, 1, 1);
        public LightShadows shadows;
    }

    public sealed class Camera : Behaviour { }

    /// <summary>Bool parameters by name; a trigger is a bool that SetTrigger sets and GetBool reads.</summary>
    public sealed class Animator : Behaviour
    {
        private Dictionary<string, bool> _bools = new();
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetBool(string name, bool value) { _bools = new Dictionary<string, bool>(_bools) { [name] = value }; }
        /// <summary>
        /// A trigger here is a plain bool that stays true until SetBool clears it, and unknown
        /// names read false or get created. In Unity a trigger is its own parameter type that
        /// resets when a transition uses it, and an unknown name logs a warning.
        /// </summary>
        public void SetTrigger(string name) => SetBool(name, true);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        public Material() { }
        public Material(Material source) { name = source.name; _colors = new Dictionary<string, Color>(source._colors); }
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : default;
        public void SetColor(string property, Color value) => _colors[property] = value;
    }

    public class Renderer : Component
    {
        private Material _own;
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>The renderer's own copy, made on first use.</summary>
        public Material material => _own ??= sharedMaterial = new Material(sharedMaterial ?? new Material());
    }

    public sealed class MeshRenderer : Renderer { }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        /// <summary>Hermite interpolation between the keys around t.</summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (t > b.time) continue;
                float dt = b.time - a.time, s = dt <= 0f ? 1f : (t - a.time) / dt;
                float s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                     + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }

    /// <summary>HDRP's light settings, each passed on to the Light beside it.</summary>
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        public float shadowNearPlane;
        private Light Light => GetComponent<Light>();
        public Color color { get => Light.color; set => Light.color = value; }
        public float range { get => Light.range; set => Light.range = value; }
        public float intensity { get => Light.intensity; set => Light.intensity = value; }
    }

    public static class GameObjectExtension
    {
        /// <summary>
        /// The shape argument is ignored here, whereas HDRP's AddHDLight sets the light's type and
        /// shape from it.
        /// </summary>
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape shape)
        {
            go.AddComponent<Light>();
            return go.AddComponent<HDAdditionalLightData>();
        }
    }
}
