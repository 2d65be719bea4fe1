// Stand-in for Unity, written for this game: the maths types (vectors, quaternions, colours, rects, bounds, rays,
// Mathf, Random, Gradient, AnimationCurve). Unity's conventions: left-handed axes (x right, y up, z forward),
// angles in degrees, Euler applied Z, then X, then Y.
using System;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 ClampMagnitude(Vector2 v, float max) => Vector3.ClampMagnitude(v, max);
    public static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 velocity, float smoothTime,
        float maxSpeed, float deltaTime)
    {
        Vector3 v = velocity;
        Vector2 r = Vector3.SmoothDamp(current, target, ref v, smoothTime, maxSpeed, deltaTime);
        velocity = v;
        return r;
    }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    // Critically damped spring with angular frequency 2/smoothTime. exp(-k) is replaced by a cubic Padé-like
    // fraction so big steps stay stable; the change is capped at maxSpeed*smoothTime; the target is never passed.
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime,
        float maxSpeed, float deltaTime)
    {
        if (deltaTime <= 0) return current;
        smoothTime = MathF.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime, k = omega * deltaTime;
        float decay = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
        var change = ClampMagnitude(current - target, maxSpeed * smoothTime);
        var temp = (velocity + omega * change) * deltaTime;
        velocity = (velocity - omega * temp) * decay;
        var result = current - change + (change + temp) * decay;
        if (Dot(target - current, result - target) > 0) { result = target; velocity = zero; }
        return result;
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    // As in Unity, == is approximate (squared distance under 1e-10).
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && this == v;
    public override int GetHashCode() => 0; // == is approximate, so equal vectors must hash alike
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Vector4 one => new(1, 1, 1, 1);
    public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized;
        if (axis == Vector3.zero) return identity;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
        return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
    }
    // Z first, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    public Vector3 eulerAngles
    {
        get
        {
            // M = Ry * Rx * Rz has row 1 = (cos x sin z, cos x cos z, -sin x) and column 2 = cos x (sin y, ., cos y).
            // In double and with atan2 only, so angles near +/-90 keep their precision.
            double qx = x, qy = y, qz = z, qw = w;
            double m10 = 2 * (qx * qy + qw * qz), m11 = 1 - 2 * (qx * qx + qz * qz), cx = Math.Sqrt(m10 * m10 + m11 * m11);
            double ex = Math.Atan2(-2 * (qy * qz - qw * qx), cx), ez = 0, ey;
            if (cx > 1e-6)
            {
                ey = Math.Atan2(2 * (qx * qz + qw * qy), 1 - 2 * (qx * qx + qy * qy));
                ez = Math.Atan2(m10, m11);
            }
            else ey = Math.Atan2(2 * (qw * qy - qx * qz), 1 - 2 * (qy * qy + qz * qz)); // gimbal lock: z taken as 0
            return new(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }
    static float Wrap(double rad)
    {
        float a = Mathf.Repeat((float)(rad * (180 / Math.PI)), 360f);
        return a >= 359.9999f ? 0 : a;
    }
    /// <summary>
    /// Unlike Unity, upwards has no default of Vector3.up and there is no one-argument overload, so
    /// every caller must pass an up vector.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        var f = forward.normalized;
        // Unity also returns identity for a zero forward vector, but it logs a "look rotation
        // viewing vector is zero" message first; here it is silent.
        if (f == Vector3.zero) return identity;
        var r = Vector3.Cross(upwards, f);
        // Up along forward: any right perpendicular to forward will do.
        if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(MathF.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
        r.Normalize();
        var u = Vector3.Cross(f, r);
        // The rotation whose matrix has columns r, u, f: sizes from the diagonal, signs from the off-diagonal.
        static float C(float d) => MathF.Sqrt(MathF.Max(0, 1 + d)) / 2;
        return new Quaternion(MathF.CopySign(C(r.x - u.y - f.z), u.z - f.y), MathF.CopySign(C(u.y - r.x - f.z), f.x - r.z),
            MathF.CopySign(C(f.z - r.x - u.y), r.y - u.x), C(r.x + u.y + f.z)).normalized;
    }
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        return n > 0 ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }
    public Quaternion normalized
    {
        get { float m = MathF.Sqrt(Dot(this, this)); return m < 1e-6f ? identity : Scale(this, 1 / m); }
    }
    static Quaternion Scale(Quaternion q, float k) => new(q.x * k, q.y * k, q.z * k, q.w * k);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    // v' = v + w t + u x t, with u = (x, y, z) and t = 2 u x v.
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return x * (1f - t) + y * t; }
    public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size => extents * 2f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
    public void Encapsulate(Bounds b) => SetMinMax(Vector3.Min(min, b.min), Vector3.Max(max, b.max));
}

public struct Ray
{
    Vector3 _direction;
    public Vector3 origin;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
    public Vector3 direction => _direction;
}

public static class Mathf
{
    public const float PI = MathF.PI, Infinity = float.PositiveInfinity, Deg2Rad = PI / 180f;
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(params float[] v) { float m = v.Length > 0 ? v[0] : 0; foreach (var f in v) m = Max(m, f); return m; }
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static int RoundToInt(float f) => (int)MathF.Round(f); // half to even
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = t * t * (3f - 2f * t);
        return to * t + from * (1f - t);
    }
    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

    // Gradient noise on a unit lattice: corners get one of 16 unit gradients (off the axes, so no row of cells
    // is flat) through a permutation shuffled from a fixed seed, so every run gives the same noise.
    static readonly float[] _gx = new float[16], _gy = new float[16];
    static readonly int[] _perm = MakePerm();
    static int[] MakePerm()
    {
        var p = new int[512];
        for (int i = 0; i < 256; i++) p[i] = i;
        var rng = new System.Random(1234);
        for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
        for (int i = 0; i < 256; i++) p[i + 256] = p[i];
        for (int i = 0; i < 16; i++) { float a = (i + 0.5f) * PI / 8f; _gx[i] = MathF.Cos(a); _gy[i] = MathF.Sin(a); }
        return p;
    }
    static float Grad(int h, float dx, float dy) => _gx[h & 15] * dx + _gy[h & 15] * dy;
    static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    /// <summary>
    /// This lattice is its own, so the same coordinates give other values than Unity's PerlinNoise,
    /// and the result is clamped, whereas Unity's may fall slightly outside 0..1.
    /// </summary>
    public static float PerlinNoise(float x, float y)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y), dx = x - fx, dy = y - fy, u = Fade(dx);
        int ix = (int)((long)fx & 255), iy = (int)((long)fy & 255), a = _perm[ix] + iy, b = _perm[ix + 1] + iy;
        float n0 = LerpUnclamped(Grad(_perm[a], dx, dy), Grad(_perm[b], dx - 1, dy), u);
        float n1 = LerpUnclamped(Grad(_perm[a + 1], dx, dy - 1), Grad(_perm[b + 1], dx - 1, dy - 1), u);
        // With unit gradients |n| <= sqrt(2)/2, so this maps onto 0..1.
        return Clamp01(0.5f + LerpUnclamped(n0, n1, Fade(dy)) * 0.70710678f);
    }
}

public static class Random
{
    /// <summary>
    /// The generator is an unseeded System.Random, and there is no InitState or state as in Unity's
    /// Random, so no sequence can be fixed or replayed from code.
    /// </summary>
    static System.Random _rng = new();
    /// <summary>
    /// Unity's Random.value and float Range include both ends; NextDouble stays below 1, so here 1
    /// (or max) comes out only when float rounding pushes the result up.
    /// </summary>
    public static float value => (float)_rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;
    // Top excluded; with min > max the result lies in (max, min].
    public static int Range(int min, int max) => min < max ? _rng.Next(min, max) : min > max ? min - _rng.Next(min - max) : min;
    // Uniform points by rejection from the enclosing cube.
    public static Vector3 insideUnitSphere
    {
        get { Vector3 p; do p = new(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f); return p; }
    }
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

/// <summary>
/// Unlike Unity's Gradient, this one has only SetKeys: there is no Evaluate and no colorKeys or
/// alphaKeys getter, so the stored keys are never read back.
/// </summary>
public class Gradient
{
    // Keys kept sorted as (time, value) pairs; the default is opaque white.
    float[] _ct = { 0 }, _at = { 0 };
    Vector4[] _cv = { Vector4.one }, _av = { Vector4.one };
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        _ct = Array.ConvertAll(colorKeys, k => k.time);
        _cv = Array.ConvertAll(colorKeys, k => (Vector4)k.color);
        _at = Array.ConvertAll(alphaKeys, k => k.time);
        _av = Array.ConvertAll(alphaKeys, k => new Vector4(k.alpha, 0, 0, 0));
        Array.Sort((float[])_ct.Clone(), _cv);
        Array.Sort(_ct);
        Array.Sort((float[])_at.Clone(), _av);
        Array.Sort(_at);
    }
}

public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
    { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

public class AnimationCurve
{
    Keyframe[] _keys;
    public AnimationCurve(params Keyframe[] keys) => this.keys = keys ?? new Keyframe[0];
    /// <summary>
    /// There is only a setter; Unity's keys property also has a getter that returns the keyframes.
    /// </summary>
    public Keyframe[] keys
    {
        set { _keys = (Keyframe[])value.Clone(); Array.Sort(_keys, (p, q) => p.time.CompareTo(q.time)); }
    }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
        return new(new Keyframe(timeStart, valueStart, s, s), new Keyframe(timeEnd, valueEnd, s, s));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    // Cubic Hermite between neighbouring keys with their out/in tangents; held flat past the ends.
    public float Evaluate(float time)
    {
        int n = _keys.Length, i = 1;
        if (n == 0) return 0f;
        if (time <= _keys[0].time) return _keys[0].value;
        if (time >= _keys[n - 1].time) return _keys[n - 1].value;
        while (time > _keys[i].time) i++;
        Keyframe k0 = _keys[i - 1], k1 = _keys[i];
        float dt = k1.time - k0.time, s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * k0.value + (s3 - 2 * s2 + s) * dt * k0.outTangent
             + (3 * s2 - 2 * s3) * k1.value + (s3 - s2) * dt * k1.inTangent;
    }
}
