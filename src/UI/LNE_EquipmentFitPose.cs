/*
 * Offsets a transform's local pose by a fit profile and can undo it. Apply first restores any
 * earlier offset, then snapshots the current local position, rotation, scale and parent before
 * writing the offset pose. Restore writes the snapshot back only while the parent is unchanged. It
 * also writes back only the components that still equal what Apply wrote.
 */
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo.UI
{
    internal sealed class LNE_EquipmentFitPose
    {
        internal readonly Transform Transform;
        private Vector3 _position;
        private Vector3 _scale;
        private Vector3 _appliedPosition;
        private Vector3 _appliedScale;
        private Quaternion _rotation;
        private Quaternion _appliedRotation;
        private Transform _parent;
        private bool _applied;

        internal LNE_EquipmentFitPose(Transform transform) { Transform = transform; }

        internal void Restore()
        {
            if (!_applied) return;
            _applied = false;
            // A destroyed transform or a new parent makes the snapshot meaningless, so nothing is
            // written; _applied is already cleared so later calls do not retry.
            if (Transform == null || Transform.parent != _parent) return;
            // If a prefab rebuild/reparent moved the transform, never overwrite
            // its newly valid local pose with a dead pre-rebuild snapshot.
            if ((Transform.localPosition - _appliedPosition).sqrMagnitude < 1e-12f)
                Transform.localPosition = _position;
            // Each component is checked on its own, so one that other code changed since Apply
            // keeps that change while the others are restored.
            if (Quaternion.Angle(Transform.localRotation, _appliedRotation) < 1e-4f)
                Transform.localRotation = _rotation;
            if ((Transform.localScale - _appliedScale).sqrMagnitude < 1e-12f)
                Transform.localScale = _scale;
        }

        internal void Apply(LNE_EquipmentFitProfile profile, Transform root,
            Transform head = null, Vector3 headForward = default,
            Vector3 headUp = default)
        {
            Restore();
            if (Transform == null || Transform.parent == null || root == null
                || profile == null) return;
            _parent = Transform.parent;
            _position = Transform.localPosition;
            _rotation = Transform.localRotation;
            _scale = Transform.localScale;
            var p = profile.position.Value;
            var f = root.forward;
            var u = root.up;
            var r = root.right;
            // With a head given, the axes follow the head through the caller's forward and up
            // directions, and right is derived as up × forward so the three stay consistent.
            if (head != null)
            {
                f = head.TransformDirection(headForward).normalized;
                u = head.TransformDirection(headUp).normalized;
                r = Vector3.Cross(u, f).normalized;
            }
            // Profile x, y and z map to forward, up and right, not right, up and forward. The
            // world offset is converted into parent space, so parent scale is cancelled: p = (0.2,
            // 0, 0) moves 0.2 world units along forward.
            _appliedPosition = _position + _parent.InverseTransformVector(
                                   f * p.x + u * p.y + r * p.z);
            // Euler angles are applied after the snapshot rotation, so they turn the item about
            // its own local axes.
            _appliedRotation = _rotation * Quaternion.Euler(profile.rotation.Value);
            _appliedScale = Vector3.Scale(_scale, profile.scale.Value);
            Transform.localPosition = _appliedPosition;
            Transform.localRotation = _appliedRotation;
            Transform.localScale = _appliedScale;
            _applied = true;
        }
    }
}
