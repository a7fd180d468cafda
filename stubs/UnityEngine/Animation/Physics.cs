// Stand-in for UnityEngine.Physics and RaycastHit (plain stand-in, not the real engine): a simple query engine over the live colliders of active objects; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Only point, normal, distance and collider exist in this stub; Unity's RaycastHit also gives
    /// transform, rigidbody, triangleIndex, barycentric and texture coordinates.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<long> s_ignoredPairs = new HashSet<long>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Kept for the pair; there is no simulation here for it to change.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if ((object)collider1 == null || (object)collider2 == null) return;
            int a = Math.Min(collider1.GetInstanceID(), collider2.GetInstanceID());
            int b = Math.Max(collider1.GetInstanceID(), collider2.GetInstanceID());
            long key = ((long)a << 32) | (uint)b;
            if (ignore) s_ignoredPairs.Add(key);
            else s_ignoredPairs.Remove(key);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out _);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        // True when the segment from start to end crosses a collider.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Nearest(Cast(start, 0f, d, d.magnitude, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
        }

        // The colliders a query may touch: alive, enabled, on an active object whose layer is in
        // the mask; triggers only unless the query ignores them.
        private static List<(Collider collider, Vector3 a, Vector3 b, float r)> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<(Collider, Vector3, Vector3, float)>();
            foreach (Collider c in Object.LiveObjects<Collider>())
            {
                GameObject go = c.gameObject;
                if (!c.enabled || go == null || !go.activeInHierarchy) continue;
                if ((layerMask & (1 << (go.layer & 31))) == 0) continue;
                // UseGlobal is handled here as Collide, so triggers are always included unless the
                // query passes Ignore; in Unity, UseGlobal follows Physics.queriesHitTriggers,
                // which can be set to false, and this stub has no such setting.
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!c.GetWorldShape(out Vector3 a, out Vector3 b, out float r)) continue;
                result.Add((c, a, b, r));
            }
            return result;
        }

        private static List<Collider> Overlap(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (SegmentSegmentDistance(p0, p1, c.a, c.b) <= radius + c.r) result.Add(c.collider);
            }
            return result;
        }

        // Sweeps a sphere of the given radius (0 for a ray) along direction. A ray ignores the
        // colliders it starts inside; a sphere cast reports them at distance 0.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool reportStartInside)
        {
            var result = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f || float.IsNaN(length) || maxDistance < 0f) return result;
            Vector3 d = direction / length;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                float reach = c.r + Math.Max(0f, radius);
                Vector3 start = ClosestOnSegment(c.a, c.b, origin);
                if ((origin - start).magnitude <= reach)
                {
                    // A sphere cast that starts inside a collider reports the origin as the hit
                    // point in this stub, while Unity gives the zero vector for such hits; the
                    // zero distance and the normal opposite the sweep match Unity.
                    if (reportStartInside) result.Add(new RaycastHit { point = origin, normal = -d, distance = 0f, collider = c.collider });
                    continue;
                }
                float t = EnterCapsule(origin, d, c.a, c.b, reach);
                if (t < 0f || t > maxDistance) continue;
                Vector3 at = origin + d * t;
                Vector3 q = ClosestOnSegment(c.a, c.b, at);
                Vector3 n = (at - q).normalized;
                result.Add(new RaycastHit { point = q + n * c.r, normal = n, distance = t, collider = c.collider });
            }
            return result;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (!found || hit.distance < hitInfo.distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        private static int Fill<T>(List<T> items, T[] results)
        {
            if (results == null) return 0;
            int count = Math.Min(items.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = items[i];
            return count;
        }

        // First distance along the unit ray o + d t at which it enters the capsule a-b of radius
        // r (o outside it), or -1. The capsule is a cylinder and two end spheres; the ray enters
        // the union where it first enters one of them.
        private static float EnterCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float best = Math.Min(Positive(EnterSphere(o, d, a, r)), Positive(EnterSphere(o, d, b, r)));
            Vector3 ba = b - a;
            Vector3 oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-10f)
            {
                float bard = Vector3.Dot(ba, d);
                float baoa = Vector3.Dot(ba, oa);
                float k2 = baba - bard * bard;
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = k1 * k1 - k2 * k0;
                if (k2 > 1e-10f && h >= 0f)
                {
                    float t = (-k1 - (float)Math.Sqrt(h)) / k2;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = Math.Min(best, t);
                }
            }
            return float.IsPositiveInfinity(best) ? -1f : best;
        }

        private static float EnterSphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d);
            float k = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - k;
            if (h < 0f) return -1f;
            return -b - (float)Math.Sqrt(h);
        }

        private static float Positive(float t)
        {
            return t >= 0f ? t : float.PositiveInfinity;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float t = Math.Max(0f, Math.Min(1f, Vector3.Dot(p - a, ab) / len2));
            return a + ab * t;
        }

        // Shortest distance between the segments p1-q1 and p2-q2.
        private static float SegmentSegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) return r.magnitude;
            if (a < 1e-12f)
            {
                s = 0f;
                t = Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f)
                {
                    t = 0f;
                    s = Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > 1e-12f ? Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Clamp01((b - c) / a);
                    }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }
    }
}
