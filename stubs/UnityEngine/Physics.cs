// Stand-in for Unity written for this game: colliders (box, sphere, and the quad primitive's mesh collider),
// Physics.RaycastAll, Collider.Raycast and RaycastHit. Exact ray geometry; no rigid bodies or simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Every enabled collider of an active object that the ray enters within maxDistance, in no set order.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.Raycast(ray, out var h, maxDistance)) hits.Add(h);
            return hits.ToArray();
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 o = ray.origin, d = ray.direction.normalized;
            float t = enabled && gameObject.activeInHierarchy ? Cast(o, d) : -1f;
            if (t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = t, point = o + d * t };
            return true;
        }

        // World distance along the unit ray d to where it enters the shape, or -1. As in Unity, a ray that
        // starts inside a (convex) collider does not hit it.
        internal virtual float Cast(Vector3 o, Vector3 d) => -1f;

        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        // Oriented box (local centre c, size s) under the transform: slab test in local space. The local ray is
        // origin' + t * InverseTransformVector(d), and since the transform is affine the same t is the world
        // distance. frontOnly: a one-sided quad facing local -Z (Unity's mesh casts skip back faces).
        internal float CastBox(Vector3 o, Vector3 d, Vector3 c, Vector3 s, bool frontOnly = false)
        {
            var lo = transform.InverseTransformPoint(o) - c;
            var ld = transform.InverseTransformVector(d);
            if (frontOnly && !(ld.z > 0f)) return -1f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            if (!Slab(lo.x, ld.x, s.x, ref tMin, ref tMax) || !Slab(lo.y, ld.y, s.y, ref tMin, ref tMax)
                || !Slab(lo.z, ld.z, s.z, ref tMin, ref tMax)) return -1f;
            return tMin >= 0f ? tMin : -1f;
        }

        static bool Slab(float o, float d, float size, ref float tMin, ref float tMax)
        {
            float h = MathF.Abs(size) * 0.5f;
            if (MathF.Abs(d) < 1e-12f) return MathF.Abs(o) <= h;
            float a = (-h - o) / d, b = (h - o) / d;
            if (a > b) (a, b) = (b, a);
            tMin = MathF.Max(tMin, a);
            tMax = MathF.Min(tMax, b);
            return tMin <= tMax;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        public override Bounds bounds => Renderer.WorldBox(transform, center, size);
        internal override float Cast(Vector3 o, Vector3 d) => CastBox(o, d, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return MathF.Abs(radius) * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override float Cast(Vector3 o, Vector3 d)
        {
            var m = o - transform.TransformPoint(center);
            float r = WorldRadius, b = Dot(m, d), c = Dot(m, m) - r * r, disc = b * b - c;
            if (c <= 0f || disc < 0f) return -1f;
            float t = -b - MathF.Sqrt(disc);
            return t >= 0f ? t : -1f;
        }
    }

    // Only the quad primitive's mesh: 1 x 1 in local XY, facing -Z. A MeshCollider added by hand has no mesh
    // and hits nothing.
    public class MeshCollider : Collider
    {
        internal bool quad;
        static readonly Vector3 QuadSize = new Vector3(1f, 1f, 0f);
        public override Bounds bounds => quad ? Renderer.WorldBox(transform, Vector3.zero, QuadSize) : base.bounds;
        internal override float Cast(Vector3 o, Vector3 d) => quad ? CastBox(o, d, Vector3.zero, QuadSize, true) : -1f;
    }
}
