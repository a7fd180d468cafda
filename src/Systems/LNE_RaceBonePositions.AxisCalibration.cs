/*
 * Fits a mapping from authored bone offsets to the skeleton's measured rest-pose offsets, reduced
 * to an axis permutation, a per-axis sign and one uniform scale, then uses it to place armor proxy
 * transforms. Calibrate sets _k, _perm and _sign, and ConvertVector, ConvertScale and
 * ConvertRotation read them, so those conversions depend on a calibration having run.
 * ApplyProxySettings writes each proxy's local transform from _fit, thickens armor regions across
 * their non-length axes, then refreshes the soft-hips and headwear proxies and records
 * SettingsVersion. The remaining helpers find which equipped item owns a transform through
 * reflected VisEquipment fields, caching field and prefab-name lookups, and build a slot debug
 * report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        // Calibra, una sola vez por raza, el paso del eje de autor (Blender) al eje del
        // esqueleto (Unity): permutacion y signo de cada eje, mas una escala global, por
        // minimos cuadrados sobre la posicion de cada hueso relativa a su padre.
        bool Calibrate(Dictionary<Transform, Matrix4x4> raceRest, Dictionary<Transform, Matrix4x4> humanRest, string racePrefab)
        {
            // Each bone can add up to two samples: its race rest offset paired with Item2 and its
            // human rest offset paired with Item1.
            var authored = new List<Vector3>();
            var measured = new List<Vector3>();
            foreach (Transform bone in _boneSet)
            {
                // Root bones are skipped because a parent-relative offset needs a parent, and
                // bones without a calibration entry have no authored value.
                if (bone.parent == null || !_profile.Calibration.TryGetValue(bone.name, out var pair))
                    continue;
                if (raceRest.TryGetValue(bone, out Matrix4x4 raceBone) && raceRest.TryGetValue(bone.parent, out Matrix4x4 raceParent))
                {
                    authored.Add(pair.Item2);
                    // Parent inverse times bone gives the bone's matrix in parent space, and
                    // column 3 is its translation.
                    measured.Add((Vector3)(raceParent.inverse * raceBone).GetColumn(3));
                }
                if (humanRest.TryGetValue(bone, out Matrix4x4 humanBone) && humanRest.TryGetValue(bone.parent, out Matrix4x4 humanParent))
                {
                    authored.Add(pair.Item1);
                    measured.Add((Vector3)(humanParent.inverse * humanBone).GetColumn(3));
                }
            }

            // Samples are counted per pose, so five bones present in both rest poses already reach
            // the minimum of 10.
            if (authored.Count < 10)
            {
                Debug.LogWarning("[LNE ArmorFit] " + racePrefab + ": muy pocos huesos para calibrar (" + authored.Count + ").");
                return false;
            }

            // Least squares for the map M minimizing the sum of |M a - m|²: the normal equations
            // give M = (Σ m aᵀ)(Σ a aᵀ)⁻¹, accumulated here in the upper-left 3x3 blocks.
            Matrix4x4 cross = Matrix4x4.zero;
            Matrix4x4 auto = Matrix4x4.zero;
            for (int i = 0; i < authored.Count; i++)
            {
                Vector3 a = authored[i];
                Vector3 m = measured[i];
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        cross[row, col] += m[row] * a[col];
                        auto[row, col] += a[row] * a[col];
                    }
                }
            }
            // A 1 in the corner makes each 4x4 block-diagonal, so its inverse and product act on
            // the 3x3 block alone; a degenerate result is caught by the determinant check.
            cross[3, 3] = 1f;
            auto[3, 3] = 1f;
            Matrix4x4 map = cross * auto.inverse;

            float det = map[0, 0] * (map[1, 1] * map[2, 2] - map[1, 2] * map[2, 1])
                      - map[0, 1] * (map[1, 0] * map[2, 2] - map[1, 2] * map[2, 0])
                      + map[0, 2] * (map[1, 0] * map[2, 1] - map[1, 1] * map[2, 0]);
            // The cube root of |det| is the uniform scale with the same volume change, e.g. 0.01
            // times a signed permutation has det ±1e-6, giving _k = 0.01.
            _k = Mathf.Pow(Mathf.Abs(det), 1f / 3f);
            if (_k < 1e-6f || float.IsNaN(_k))
            {
                Debug.LogWarning("[LNE ArmorFit] " + racePrefab + ": calibración inválida.");
                return false;
            }

            // Each Unity row takes the Blender column with the largest absolute coefficient; used
            // rejects two rows choosing the same column, so success leaves a true permutation.
            var used = new bool[3];
            for (int row = 0; row < 3; row++)
            {
                int best = -1;
                float bestAbs = 0f;
                for (int col = 0; col < 3; col++)
                {
                    float abs = Mathf.Abs(map[row, col]);
                    if (abs > bestAbs)
                    {
                        bestAbs = abs;
                        best = col;
                    }
                }
                // best stays -1 when every coefficient in the row is zero or NaN, since those
                // never compare greater than 0.
                if (best < 0 || used[best])
                {
                    Debug.LogWarning("[LNE ArmorFit] " + racePrefab + ": los ejes de Blender y Unity no se corresponden.");
                    return false;
                }
                used[best] = true;
                _perm[row] = best;
                // Example: row 2 = (0, -0.98, 0.05) gives _perm[2] = 1 and _sign[2] = -1.
                _sign[row] = Mathf.Sign(map[row, best]);
            }

            // The snapped mapping is checked against the raw samples: ratio is total error over
            // total measured length, and anything above 15% is rejected.
            float errorSum = 0f;
            float lengthSum = 0f;
            for (int i = 0; i < authored.Count; i++)
            {
                errorSum += (ConvertVector(authored[i]) - measured[i]).magnitude;
                lengthSum += measured[i].magnitude;
            }
            // If every measured offset has zero length the ratio defaults to 1, which fails the
            // check.
            float ratio = lengthSum > 0f ? errorSum / lengthSum : 1f;
            if (ratio > 0.15f)
            {
                Debug.LogWarning("[LNE ArmorFit] " + racePrefab + ": la calibración no calza (error " + (ratio * 100f).ToString("F0")
                    + "%). ¿Cambió el rig? Armaduras sin ajuste.");
                return false;
            }

            LNE_Logger.Debug("[LNE ArmorFit] " + racePrefab + ": calibración OK | escala=" + _k.ToString("F4")
                + " | ejes=(" + _sign[0] + "*" + _perm[0] + ", " + _sign[1] + "*" + _perm[1] + ", " + _sign[2] + "*" + _perm[2]
                + ") | error=" + (ratio * 100f).ToString("F1") + "%.");
            return true;
        }

        /// <summary>
        /// Component i is _k * _sign[i] * v[_perm[i]]; with _k = 2, _perm = (0,2,1), _sign =
        /// (1,1,-1), v = (1,2,3) becomes (2, 6, -4).
        /// </summary>
        Vector3 ConvertVector(Vector3 v) =>
            new Vector3(_k * _sign[0] * v[_perm[0]], _k * _sign[1] * v[_perm[1]], _k * _sign[2] * v[_perm[2]]);

        /// <summary>
        /// Scale components are only permuted, without _k or _sign.
        /// </summary>
        Vector3 ConvertScale(Vector3 s) => new Vector3(s[_perm[0]], s[_perm[1]], s[_perm[2]]);

        Quaternion ConvertRotation(Quaternion q)
        {
            // Entry [r,c] becomes sign[r]*sign[c]*R[perm[r],perm[c]], which is P R Pᵀ for the
            // signed permutation P.
            Matrix4x4 rot = Matrix4x4.Rotate(q);
            var converted = new float[3, 3];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                    converted[row, col] = _sign[row] * _sign[col] * rot[_perm[row], _perm[col]];
            }
            // Rebuilding from the up and forward columns lets LookRotation return a proper
            // rotation even when P mirrors, because the right axis is recomputed from them.
            var up = new Vector3(converted[0, 1], converted[1, 1], converted[2, 1]);
            var forward = new Vector3(converted[0, 2], converted[1, 2], converted[2, 2]);
            return Quaternion.LookRotation(forward, up);
        }

        void ApplyProxySettings()
        {
            float torso = ThicknessFor(TorsoArmorOverride, TorsoArmorRaces);
            float legs = ThicknessFor(LegArmorOverride, LegArmorRaces);
            float feet = ThicknessFor(FeetArmorOverride, FeetArmorRaces);
            // lengthAxis is the Unity axis fed by Blender axis 1; with _perm = (0,2,1) it is 2,
            // and a thickness of 1.2 then multiplies only x and y.
            int lengthAxis = Array.IndexOf(_perm, 1);
            foreach (KeyValuePair<Transform, Transform> pair in _proxyByBone)
            {
                if (pair.Value == null)
                    continue;
                UFit fit = _fit[pair.Key];
                pair.Value.localPosition = fit.T;
                pair.Value.localRotation = fit.R;
                Vector3 scale = fit.S * ArmorInflate;
                string boneName = pair.Key.name;
                // Lists are checked in order torso, legs, feet, so a bone in several takes the
                // first; bones in none keep 1.
                float thickness = TorsoArmorBones.Contains(boneName) ? torso
                    : LegArmorBones.Contains(boneName) ? legs
                    : FeetArmorBones.Contains(boneName) ? feet
                    : 1f;
                if (!Mathf.Approximately(thickness, 1f))
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        if (axis != lengthAxis)
                            scale[axis] *= thickness;
                    }
                }
                pair.Value.localScale = scale;
            }
            // The soft-hips proxy copies the hips proxy, so it must run after the loop has written
            // that proxy.
            ApplySoftHipsProxy(lengthAxis);
            ApplyHeadwearProxy();
            _appliedVersion = SettingsVersion;
        }

        void ApplyHeadwearProxy()
        {
            if (_headwearHeadProxy == null)
                return;
            // A hood and any other helmet use separate scale, offset, shape and tilt settings.
            bool hood = _vis != null && HeadwearType(_vis.m_currentHelmetItemHash) == "capucha";
            float scale = hood ? RigHoodScale : RigHelmetScale;
            float forward = hood ? RigHoodForward : RigHelmetForward;
            float up = hood ? RigHoodUp : RigHelmetUp;
            // A missing profile or a zero axis falls back to Blender +X forward and +Y up.
            Vector3 forwardAxis = _profile != null && _profile.HelmetForwardAxis != Vector3.zero ? _profile.HelmetForwardAxis : Vector3.right;
            Vector3 upAxis = _profile != null && _profile.HelmetUpAxis != Vector3.zero ? _profile.HelmetUpAxis : Vector3.up;
            Vector3 shape = hood
                ? new Vector3(RigHoodLength, RigHoodHeight, RigHoodWidth)
                : new Vector3(RigHelmetLength, RigHelmetHeight, RigHelmetWidth);
            float tilt = hood ? RigHoodTilt : RigHelmetTilt;

            UFit fit = _headwearHeadFit;
            // Reshaping needs the human-rig base fit and a non-default shape or tilt; otherwise
            // the precomputed _headwearHeadFit is used unchanged.
            if (_headwearBase != null && (shape != Vector3.one || tilt != 0f))
            {
                // Forma e inclinacion alrededor del centro de la cabeza del rig humano.
                BoneFit baseFit = _headwearBase;
                Vector3 shapedScale = Vector3.Scale(baseFit.S, shape);
                Quaternion tilted = Quaternion.AngleAxis(tilt, Vector3.forward) * baseFit.R;
                // T + R(S∘C) is where the head center C lands under the base fit; subtracting
                // tilted(S'∘C) keeps that point fixed after reshaping and tilting.
                Vector3 position = baseFit.T + baseFit.R * Vector3.Scale(baseFit.S, HumanHeadCenter)
                    - tilted * Vector3.Scale(shapedScale, HumanHeadCenter);
                fit = new UFit { S = ConvertScale(shapedScale), T = ConvertVector(position), R = ConvertRotation(tilted) };
            }

            // The forward and up offsets are authored values, so they pass through ConvertVector
            // and are scaled by _k like positions.
            _headwearHeadProxy.localPosition = fit.T + ConvertVector(forwardAxis * forward + upAxis * up);
            _headwearHeadProxy.localRotation = fit.R;
            _headwearHeadProxy.localScale = fit.S * (ArmorInflate * scale);
        }

        /// <summary>
        /// Length/height/width with up to two decimals, then tilt with one, formatted in the given
        /// culture.
        /// </summary>
        internal static string RigShapeText(bool hood, CultureInfo ci) =>
            (hood ? RigHoodLength : RigHelmetLength).ToString("0.##", ci) + "/"
            + (hood ? RigHoodHeight : RigHelmetHeight).ToString("0.##", ci) + "/"
            + (hood ? RigHoodWidth : RigHelmetWidth).ToString("0.##", ci) + " incl "
            + (hood ? RigHoodTilt : RigHelmetTilt).ToString("0.#", ci);

        void ApplySoftHipsProxy(int lengthAxis)
        {
            if (_softHipsProxy == null || _hipsBone == null
                || !_proxyByBone.TryGetValue(_hipsBone, out Transform hipsProxy) || hipsProxy == null)
                return;
            _softHipsProxy.localPosition = hipsProxy.localPosition;
            _softHipsProxy.localRotation = hipsProxy.localRotation;
            Vector3 scale = hipsProxy.localScale;
            // Min only ever shortens the length axis; a SoftHipsStretch of zero or less, or a
            // lengthAxis outside 0..2, leaves the hips scale as copied.
            if (SoftHipsStretch > 0f && lengthAxis >= 0 && lengthAxis < 3)
                scale[lengthAxis] = Mathf.Min(scale[lengthAxis], SoftHipsStretch * ArmorInflate);
            _softHipsProxy.localScale = scale;
        }

        bool IsSoftHipsPiece(Transform t)
        {
            // An empty SoftHipsItems set skips the reflection lookup entirely.
            string itemName = SoftHipsItems.Count > 0 ? EquippedItemName(t) : null;
            return itemName != null && SoftHipsItems.Contains(itemName);
        }

        string EquippedItemName(Transform t)
        {
            if (_vis == null || t == null)
                return null;
            // slot[1] names the instance field and slot[2] the hash field; the instance value may
            // be one GameObject or a collection, and the first slot containing t wins.
            foreach (string[] slot in DebugSlots)
            {
                object instances = SlotField(slot[1])?.GetValue(_vis);
                bool found = false;
                if (instances is GameObject single)
                {
                    found = single != null && t.IsChildOf(single.transform);
                }
                else if (instances is IEnumerable many)
                {
                    foreach (object entry in many)
                    {
                        if (entry is GameObject go && go != null && t.IsChildOf(go.transform))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                if (found)
                {
                    object hashValue = SlotField(slot[2])?.GetValue(_vis);
                    // A hash field that is missing or not an int becomes 0, which ItemPrefabName
                    // maps to null.
                    int hash = hashValue is int h ? h : 0;
                    return ItemPrefabName(hash);
                }
            }
            return null;
        }

        static FieldInfo SlotField(string name)
        {
            // Null results are cached too, so a field absent from VisEquipment is looked up only
            // once.
            if (!SlotFields.TryGetValue(name, out FieldInfo field))
            {
                field = AccessTools.Field(typeof(VisEquipment), name);
                SlotFields[name] = field;
            }
            return field;
        }

        static string ItemPrefabName(int hash)
        {
            if (hash == 0)
                return null;
            // Only found prefabs are cached, so an unresolved hash is retried on later calls.
            if (ItemNameByHash.TryGetValue(hash, out string cached))
                return cached;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null)
                return null;
            ItemNameByHash[hash] = prefab.name;
            return prefab.name;
        }

        internal static Transform HeadwearFrame(VisEquipment vis, out Vector3 forwardLocal, out Vector3 upLocal)
        {
            forwardLocal = Vector3.zero;
            upLocal = Vector3.zero;
            LNE_RaceBonePositions fit = vis != null ? ForVis(vis) : null;
            if (fit == null || !fit._fitReady || fit._headwearHeadBone == null)
                return null;
            // The head bone is returned with the Unity-space directions of Blender +X and +Y,
            // which ApplyHeadwearProxy uses as default axes.
            forwardLocal = fit.ConvertVector(Vector3.right).normalized;
            upLocal = fit.ConvertVector(Vector3.up).normalized;
            // A zero vector stays zero after normalizing, so the 0.5 threshold rejects a mapping
            // that has not been set.
            return forwardLocal.sqrMagnitude > 0.5f && upLocal.sqrMagnitude > 0.5f ? fit._headwearHeadBone : null;
        }

        bool IsHelmetPiece(Transform t)
        {
            GameObject helmet = _vis != null ? _vis.m_helmetItemInstance : null;
            return helmet != null && t != null && t.IsChildOf(helmet.transform);
        }

        internal static string HelmetDebug(string slotName)
        {
            // An empty name defaults to "casco"; a part matches an entry's first element or any
            // alias from index 3 on.
            string part = string.IsNullOrWhiteSpace(slotName) ? "casco" : slotName.Trim().ToLowerInvariant();
            string[] slot = null;
            foreach (string[] entry in DebugSlots)
            {
                if (entry[0] == part || Array.IndexOf(entry, part, 3) >= 0)
                {
                    slot = entry;
                    break;
                }
            }
            if (slot == null)
                return "Parte desconocida. Usa: lnerace helmetdebug [casco | pecho | piernas | capa | cinturon].";

            Player player = Player.m_localPlayer;
            LNE_RaceBonePositions fit = player != null ? ForVis(player.m_visEquipment) : null;
            if (fit == null || fit._race == null)
                return "No hay una raza con huesos LNE activa en tu personaje.";
            // Any exception from the report is logged and returned as a message instead of
            // propagating to the command.
            try
            {
                return fit.WriteHelmetDebug(player.transform, slot);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE CascoDebug] falló: " + ex);
                return "No se pudo armar el informe: " + ex.Message;
            }
        }
    }
}
