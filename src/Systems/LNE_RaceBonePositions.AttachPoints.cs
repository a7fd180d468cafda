using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    // Attach points and cloth helpers.
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Rest pose of each bone in the mesh's space: the inverse of its bind pose. A bone listed
        /// twice keeps its first entry.
        /// </summary>
        private static Dictionary<Transform, Matrix4x4> RestPoses(SkinnedMeshRenderer smr)
        {
            var rest = new Dictionary<Transform, Matrix4x4>();
            Transform[] bones = smr != null ? smr.bones : null;
            Matrix4x4[] bind = smr != null && smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
            if (bones == null || bind == null) return rest;
            for (int i = 0; i < bones.Length && i < bind.Length; i++)
            {
                if (bones[i] != null && !rest.ContainsKey(bones[i])) rest[bones[i]] = bind[i].inverse;
            }
            return rest;
        }

        /// <summary>
        /// The "_Attach" children of fitted bones, with their original local pose. Kind is the hand
        /// index (0 right, 1 left, -1 other).
        /// </summary>
        private void CollectAttachPoints()
        {
            foreach (Transform bone in _boneSet)
            {
                if (bone == null || !_fit.ContainsKey(bone)) continue;
                foreach (Transform child in bone)
                {
                    if (child.name.IndexOf("_Attach", System.StringComparison.OrdinalIgnoreCase) < 0 || !_attachSet.Add(child)) continue;
                    _attach.Add(new AttachEntry { T = child, Bone = bone, P = child.localPosition, R = child.localRotation, S = child.localScale, Kind = HandIndex(child) });
                }
            }
        }

        /// <summary>
        /// Poses each attach point where the race's bone puts it, plus the hand offset of the held
        /// item, then the back item offsets. The hand points take one uniform weapon scale.
        /// </summary>
        private void ApplyAttachPoints()
        {
            foreach (AttachEntry e in _attach)
            {
                if (e.T == null || e.Bone == null || !_fit.TryGetValue(e.Bone, out UFit f)) continue;
                Vector3 offset = e.Kind >= 0 ? HandItemOffset(HandOffsetKeyFor(e.T)) : Vector3.zero;
                Matrix4x4 m = Matrix4x4.TRS(f.T, f.R, f.S) * Matrix4x4.TRS(e.P + offset, e.R, e.S);
                e.T.localPosition = m.GetColumn(3);
                e.T.localRotation = m.rotation;
                e.T.localScale = e.Kind >= 0 ? e.S * HeldItemScale : m.lossyScale;
            }
            ApplyBackItemOffsets();
        }

        // The live "lnerace weapon" value once moved from its default, else the race's, else the default.
        private float HeldItemScale => WeaponScale != WeaponScaleDefault ? WeaponScale
            : _race != null && WeaponScaleRaces.TryGetValue(_race, out float s) ? s : WeaponScale;

        private void RestoreAttachPoints()
        {
            foreach (AttachEntry e in _attach)
            {
                if (e.T == null) continue;
                e.T.localPosition = e.P;
                e.T.localRotation = e.R;
                e.T.localScale = e.S;
            }
            _attach.Clear();
            _attachSet.Clear();
            RestoreBackItemOffsets();
        }

        private static bool IsClothComponent(Component c) => VisEquipmentPatches.LNE_VisEquipment_UpdateEquipmentVisuals_Patch.IsClothComponent(c);

        private static void ClearClothMotion(Transform t) => VisEquipmentPatches.LNE_VisEquipment_UpdateEquipmentVisuals_Patch.ClearClothMotion(t);

        private static bool HasCloth(Transform t) => t != null && System.Array.Exists(t.GetComponents<Component>(), IsClothComponent);

        private static bool HasClothInChildren(Transform t) => t != null && System.Array.Exists(t.GetComponentsInChildren<Component>(true), IsClothComponent);

        /// <summary>The ancestor of t (or t itself) that is a direct child of root.</summary>
        private static Transform ItemRoot(Transform t, Transform root)
        {
            while (t != null && t.parent != root) t = t.parent;
            return t;
        }

        /// <summary>True when t sits under an attached race model rather than under equipment.</summary>
        private static bool IsUnderRaceVisual(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                if (cur.GetComponent<VisEquipmentPatches.LNE_RaceBodyMarker>() != null) return true;
            }
            return false;
        }

        private static bool IsFinger(string boneName) =>
            boneName.IndexOf("Hand", System.StringComparison.Ordinal) >= 0
            && (boneName.Contains("Thumb") || boneName.Contains("Index") || boneName.Contains("Middle") || boneName.Contains("Ring") || boneName.Contains("Pinky"));
    }
}
