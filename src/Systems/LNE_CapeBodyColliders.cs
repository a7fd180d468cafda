/*
 * Builds a set of Magica Cloth 2 capsule colliders that follow a humanoid skeleton. Create looks
 * up fifteen named bones and creates twelve capsules, one per bone pair, under a container
 * parented to the player root, recording each pair as a Segment. Refresh must then be called
 * repeatedly: it moves each capsule to the midpoint of its bones, aligns it with them, cancels
 * inherited scale, and sizes the radii from an estimated body height. Destroy removes the
 * container and empties both lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems;

internal sealed class LNE_CapeBodyColliders
{
    private readonly Transform _root;
    private readonly List<Segment> _segments = new();
    /// <summary>
    /// Holds the same capsules as _segments, in creation order, for callers to read; Destroy
    /// empties it.
    /// </summary>
    internal readonly List<MagicaCloth2.ColliderComponent> Colliders = new();
    private Transform _container;
    private Transform _hips;
    private Transform _head;
    private Transform _thigh;
    private Transform _knee;
    private Transform _ankle;
    private float _nextGeometry;
    private float _height;
    /// <summary>
    /// Shared by every instance and added in world units to each capsule radius after the
    /// height-based part.
    /// </summary>
    internal static float Padding = 0.02f;

    private LNE_CapeBodyColliders(Transform root)
    {
        _root = root;
    }

    internal static LNE_CapeBodyColliders Create(Transform playerRoot,
        IEnumerable<Transform> bones, float[] factors = null)
    {
        // Per-group radius multiplier: an entry counts only if the array exists, has that index
        // and is positive; otherwise it is 1. With factors {1.2f}, bbf(0) is 1.2 and bbf(1)
        // through bbf(7) are 1.
        float bbf(int i) => factors != null && i < factors.Length && factors[i] > 0f ? factors[i] : 1f;
        Dictionary<string, Transform> byName = new();
        foreach (Transform bone in bones)
        {
            // Null bones are skipped, and the first bone seen with a given name wins over later
            // duplicates.
            if (bone != null && !byName.ContainsKey(bone.name)) byName[bone.name] = bone;
        }
        string[] required = { "Hips", "Spine2", "Head", "LeftArm", "LeftForeArm", "LeftHand",
            "RightArm", "RightForeArm", "RightHand", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot" };
        // A missing bone returns null before any GameObject is created, so a failed call leaves
        // nothing behind.
        foreach (string name in required) { if (!byName.ContainsKey(name)) return null; }

        LNE_CapeBodyColliders colliders = new(playerRoot);
        GameObject container = new("LNE_CapeBodyColliders");
        colliders._container = container.transform;
        colliders._container.SetParent(playerRoot, false);
        colliders._hips = byName["Hips"];
        colliders._head = byName["Head"];
        // Only the left leg chain feeds the height estimate in Refresh.
        colliders._thigh = byName["LeftUpLeg"];
        colliders._knee = byName["LeftLeg"];
        colliders._ankle = byName["LeftFoot"];
        colliders.Add("Torso", byName["Hips"], byName["Spine2"], 0.115f * bbf(0), 0f);
        colliders.Add("Pelvis", byName["LeftUpLeg"], byName["RightUpLeg"], 0.095f * bbf(1), 0.025f);
        colliders.Add("Shoulders", byName["LeftArm"], byName["RightArm"], 0.078f * bbf(2), 0f);
        // Start and end are the same bone, so the axis is zero. Refresh then uses the root
        // rotation and a 0.001 length, and the 0.035 up offset lifts the capsule above the head
        // bone.
        colliders.Add("Head", byName["Head"], byName["Head"], 0.085f * bbf(3), 0.035f);
        foreach (string side in new[] { "Left", "Right" })
        {
            colliders.Add(side + "UpperArm", byName[side + "Arm"], byName[side + "ForeArm"], 0.055f * bbf(4), 0f);
            colliders.Add(side + "Forearm", byName[side + "ForeArm"], byName[side + "Hand"], 0.043f * bbf(5), 0f);
            colliders.Add(side + "Thigh", byName[side + "UpLeg"], byName[side + "Leg"], 0.07f * bbf(6), 0f);
            colliders.Add(side + "Shin", byName[side + "Leg"], byName[side + "Foot"], 0.052f * bbf(7), 0f);
        }

        // _height is still zero here, so this first Refresh measures the body and sizes every
        // capsule before the object is returned.
        colliders.Refresh();
        return colliders;
    }

    private void Add(string label, Transform start, Transform end, float radiusRatio, float upOffsetRatio = 0f)
    {
        GameObject go = new("LNE_Cape_" + label);
        go.transform.SetParent(_container, false);
        MagicaCloth2.MagicaCapsuleCollider collider = go.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
        // The capsule runs along local Y and is centred on its GameObject. This matches Refresh,
        // which places the object at the bone midpoint and rotates Vector3.up onto the bone axis.
        collider.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
        collider.alignedOnCenter = true;
        collider.reverseDirection = false;
        _segments.Add(new Segment
        {
            Start = start, End = end, RadiusRatio = radiusRatio,
            UpOffsetRatio = upOffsetRatio, Collider = collider, Target = go.transform
        });
        Colliders.Add(collider);
    }

    internal void Refresh()
    {
        if (_container == null || _hips == null || _head == null || _thigh == null || _knee == null || _ankle == null) return;

        Vector3 parentScale = _container.lossyScale;
        // _lastParentScale starts at zero, so the first call with a real scale counts as a scale
        // change.
        bool scaleChanged = (parentScale - _lastParentScale).sqrMagnitude > 0.000001f;
        float time = Time.unscaledTime;
        bool geometryChanged = time >= _nextGeometry || _height == 0f || scaleChanged;
        if (geometryChanged)
        {
            // Height is hips-to-head plus thigh and shin length, times 1.12, and at least 0.1.
            // With 0.6, 0.45 and 0.42 this gives 1.47 × 1.12 ≈ 1.646.
            _height = Mathf.Max(0.1f, (Vector3.Distance(_hips.position, _head.position) +
                Vector3.Distance(_thigh.position, _knee.position) +
                Vector3.Distance(_knee.position, _ankle.position)) * 1.12f);
            // Height is re-measured at most every 0.1 s of unscaled time, so this keeps running
            // while game time is paused or slowed.
            _nextGeometry = time + 0.1f;
        }

        Vector3 up = _root.up;
        Quaternion fallback = _root.rotation;
        bool uniformScale = parentScale.x > 0f && Mathf.Abs(parentScale.x - parentScale.y) < 0.00001f &&
            Mathf.Abs(parentScale.x - parentScale.z) < 0.00001f;

        foreach (Segment segment in _segments)
        {
            if (segment.Start == null || segment.End == null || segment.Collider == null) continue;
            // Offsets scale with height: the pelvis ratio 0.025 at height 1.646 shifts both ends
            // about 0.041 along the root's up.
            Vector3 offset = up * (segment.UpOffsetRatio * _height);
            Vector3 start = segment.Start.position + offset;
            Vector3 end = segment.End.position + offset;
            Vector3 axis = end - start;
            segment.Target.SetPositionAndRotation((start + end) * 0.5f,
                axis.sqrMagnitude > 0.000001f ? Quaternion.FromToRotation(Vector3.up, axis.normalized) : fallback);

            if (uniformScale)
            {
                // With uniform parent scale s, a local scale of 1/s makes the world scale 1.
                // Rotation cannot change that, so the scale is only rewritten when s changes.
                if (scaleChanged) segment.Target.localScale = Vector3.one / parentScale.x;
            }
            else
            {
                // Under non-uniform parent scale, a rotated child's world scale changes with its
                // rotation. So the scale is reset, measured and inverted on every call, and the
                // 0.000001 floor avoids dividing by zero.
                segment.Target.localScale = Vector3.one;
                Vector3 target = segment.Target.lossyScale;
                segment.Target.localScale = new Vector3(1f / Mathf.Max(Mathf.Abs(target.x), 0.000001f),
                    1f / Mathf.Max(Mathf.Abs(target.y), 0.000001f), 1f / Mathf.Max(Mathf.Abs(target.z), 0.000001f));
            }

            // Pose and scale update on every call, but sizes only on geometry calls, so capsule
            // length can lag bone movement by up to 0.1 s.
            if (!geometryChanged) continue;
            // For the torso at height 1.646: 0.115 × 1.646 + 0.02 ≈ 0.209.
            float radius = segment.RadiusRatio * _height + Padding;
            Vector3 size = new(radius, radius, Mathf.Max(axis.magnitude, 0.001f));
            // Tiny size changes skip SetSize and UpdateParameters. LastSize starts at zero, so the
            // first geometry call always applies a size.
            if ((size - segment.LastSize).sqrMagnitude <= 0.000001f) continue;
            segment.Collider.SetSize(size.x, size.y, size.z);
            segment.Collider.UpdateParameters();
            segment.LastSize = size;
        }
        _lastParentScale = parentScale;
    }

    internal void Destroy(float delay)
    {
        // Destroying the container also removes every capsule under it, and nulling _container
        // makes later Refresh calls return at once.
        if (_container != null) UnityEngine.Object.Destroy(_container.gameObject, delay);
        _container = null;
        _segments.Clear();
        Colliders.Clear();
    }

    private Vector3 _lastParentScale;

    private sealed class Segment
    {
        internal Transform Start;
        internal Transform End;
        internal float RadiusRatio;
        internal float UpOffsetRatio;
        internal MagicaCloth2.MagicaCapsuleCollider Collider;
        internal Transform Target;
        internal Vector3 LastSize;
    }
}
