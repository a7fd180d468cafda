// Stand-in for UnityEngine.Collider, CapsuleCollider and SphereCollider (plain stand-in, not the real engine): shapes placed by their Transform, which the Physics stand-in queries.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World bounds of the shape; a collider without a shape is a point at its transform.
        public Bounds bounds
        {
            get
            {
                if (!GetWorldShape(out Vector3 a, out Vector3 b, out float r))
                {
                    return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                }
                Vector3 min = Vector3.Min(a, b) - new Vector3(r, r, r);
                Vector3 max = Vector3.Max(a, b) + new Vector3(r, r, r);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        // The shape in world space as a capsule: the segment a-b swept by radius r (a sphere when
        // a equals b). False when the collider has no shape.
        internal virtual bool GetWorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = Vector3.zero;
            r = 0f;
            return false;
        }

        internal static float MaxAbs(float x, float y)
        {
            return Math.Max(Math.Abs(x), Math.Abs(y));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool GetWorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            a = b = t.TransformPoint(center);
            r = Math.Abs(radius) * MaxAbs(MaxAbs(s.x, s.y), s.z);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // The axis of the capsule: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override bool GetWorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis;
            float axisScale;
            if (direction == 0)
            {
                axis = Vector3.right;
                axisScale = Math.Abs(s.x);
                r = Math.Abs(radius) * MaxAbs(s.y, s.z);
            }
            else if (direction == 2)
            {
                axis = Vector3.forward;
                axisScale = Math.Abs(s.z);
                r = Math.Abs(radius) * MaxAbs(s.x, s.y);
            }
            else
            {
                axis = Vector3.up;
                axisScale = Math.Abs(s.y);
                r = Math.Abs(radius) * MaxAbs(s.x, s.z);
            }
            Vector3 c = t.TransformPoint(center);
            Vector3 w = t.rotation * axis;
            float half = Math.Max(0f, Math.Abs(height) * axisScale * 0.5f - r);
            a = c - w * half;
            b = c + w * half;
            return true;
        }
    }
}
