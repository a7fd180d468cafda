/*
 * Adapts equipped hair, beards, rigged helmets and fitted armor to a race skeleton that differs
 * from the human one, and undoes those changes when the component is destroyed. SetupArmorFit runs
 * once: it turns the calibrated profile into per-bone fits, and it creates one proxy transform per
 * fitted bone, plus the head-headwear and soft-hips proxies. After that, LateUpdate re-poses the
 * bones every frame. It rescans armor when children, settings, hair or the one-second timer
 * change, then re-places attach points and hair. Hair meshes are either rebound onto hair proxies,
 * or bound straight to the race bones if their rest pose matches the race skeleton rather than the
 * human one. Each Restore method puts back only values it wrote itself and clears its tracking
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Averages, over both legs, the angle between the upper-leg-to-leg vector (the translation
        /// columns of the rest matrices) and world down expressed in the body's local space. Any
        /// missing bone, pose or renderer yields 0. Results of 20 degrees or less also return 0:
        /// for example, angles of 24 and 18 average to 21 and are returned, while 15 and 20 average
        /// to 17.5 and give 0.
        /// </summary>
        private float RestLegAngle(Dictionary<Transform, Matrix4x4> restP, SkinnedMeshRenderer playerBody)
        {
            if (_upLegL == null || _upLegR == null || _legL == null || _legR == null || playerBody == null)
                return 0f;
            if (!restP.TryGetValue(_upLegL, out Matrix4x4 uLeftPose) || !restP.TryGetValue(_legL, out Matrix4x4 leftLegPose)
                || !restP.TryGetValue(_upLegR, out Matrix4x4 uRightPose) || !restP.TryGetValue(_legR, out Matrix4x4 rightLegPose))
                return 0f;
            Vector3 vertical = -playerBody.transform.InverseTransformDirection(Vector3.up).normalized;
            float legAngle = (Vector3.Angle(leftLegPose.GetColumn(3) - uLeftPose.GetColumn(3), vertical)
                + Vector3.Angle(rightLegPose.GetColumn(3) - uRightPose.GetColumn(3), vertical)) * 0.5f;
            return legAngle > 20f ? legAngle : 0f;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first transform with an exact name match,
        /// including t itself, or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Resets the hips only if their local position still equals the last value this code
        /// wrote, within a squared distance of 1e-12, so a move made by anything else is left
        /// alone. The tracking is cleared either way.
        /// </summary>
        private void RestoreHipsDrop()
        {
            if (_hips != null && _hipsSet && (_hips.localPosition - _hipsLastSet).sqrMagnitude <= 1e-12f)
                _hips.localPosition = _hipsBase;
            _hips = null;
            _hipsSet = false;
        }

        /// <summary>
        /// Spine flex and hips drop run before the race bone positions are written. The small-body
        /// factor is pushed only when SettingsVersion changes; an override above 0 takes priority.
        /// Bone orientation and the armor rescan share one timer that fires at most once per
        /// second.
        /// </summary>
        private void LateUpdate()
        {
            ApplySpineFlex();
            ApplyHipsDrop();
            if (_small != null)
            {
                if (_smallVersion != SettingsVersion)
                {
                    _small.SetFactor(SmallBodyOverride > 0f ? SmallBodyOverride : _smallFactor);
                    _smallVersion = SettingsVersion;
                }
                _small.Tick();
            }
            for (int i = 0; i < _bones.Count; i++)
            {
                if (_bones[i] != null)
                    _bones[i].localPosition = _racePositions[i];
            }
            UpdateCapeRig();
            bool scan = Time.time >= _nextScan;
            if (scan)
            {
                _nextScan = Time.time + 1.0f;
                ApplyOrientBones();
            }
            // Nothing below runs until SetupArmorFit has completed calibration.
            if (!_fitReady)
                return;
            // With fitting switched off, armor, attach points and hair are restored once, guarded
            // by _fitApplied. The rigged helmet scale is restored every frame, which only does
            // work while a helmet is tracked.
            if (!ArmorFitEnabled)
            {
                if (_fitApplied)
                {
                    RestoreArmor();
                    RestoreAttachPoints();
                    RestoreHairBeard();
                    _fitApplied = false;
                }

                RestoreRiggedHelmetScale();
                return;
            }

            // A settings change reapplies the proxy settings and restores armor. Clearing
            // _fitApplied then forces the rescan below in this same frame.
            if (_appliedVersion != SettingsVersion)
            {
                ApplyProxySettings();
                RestoreArmor();
                _fitApplied = false;
                if (RaceCapes)
                    ForceClothReattach();
            }
            UpdateRiggedHelmetScale();

            Transform container = _playerBody != null ? _playerBody.transform.parent : null;
            GameObject curHair = HairOrBeard(HairField);
            GameObject curBeard = HairOrBeard(BeardField);
            // A hair or beard swap triggers a rescan only when NoHairCloth is set. The last
            // objects are stored on every frame anyway, so a change is seen only once.
            bool hairChanged = NoHairCloth && (curHair != _lastHairGo || curBeard != _lastBeardGo);
            _lastHairGo = curHair;
            _lastBeardGo = curBeard;
            // Rescans when nothing is applied yet, when the container's child count differs from
            // last time, on the one-second tick, or after a hair swap.
            if (container != null && (!_fitApplied || container.childCount != _lastChildCount || scan || hairChanged))
            {
                // A different child count means the set of equipped objects changed, so the list
                // of ignored children is rebuilt from scratch.
                if (container.childCount != _lastChildCount)
                    _ignoredChildren.Clear();
                _lastChildCount = container.childCount;
                ScanArmor(container);
                CollectAttachPoints();
                _fitApplied = true;
            }
            // Attach points and hair are re-placed every frame, even without a rescan.
            ApplyAttachPoints();
            ApplyHairBeard();
        }

        /// <summary>
        /// Reads a GameObject field from _vis by reflection. Returns null when _vis or the field is
        /// missing, or when the value is not a GameObject.
        /// </summary>
        private GameObject HairOrBeard(FieldInfo field)
        {
            if (_vis == null || field == null)
                return null;
            return field.GetValue(_vis) as GameObject;
        }

        /// <summary>
        /// Puts back the original helmet scale only if the current scale still equals the scale
        /// this code applied, within a squared tolerance of 1e-10. The tracked root is always
        /// released.
        /// </summary>
        private void RestoreRiggedHelmetScale()
        {
            if (_riggedHelmetRoot != null && _riggedHelmetScaleApplied
                && (_riggedHelmetRoot.localScale - _riggedHelmetAppliedScale).sqrMagnitude < 1e-10f)
                _riggedHelmetRoot.localScale = _riggedHelmetOriginalScale;
            _riggedHelmetRoot = null;
            _riggedHelmetScaleApplied = false;
        }

        /// <summary>
        /// When the helmet instance changes, the old one is restored first. The new one is tracked
        /// only if its headwear type is "casco" and it contains a SkinnedMeshRenderer, inactive
        /// ones included. The scale is the original times ArmorHelmetMultiplier: for example,
        /// (1,1,1) with 1.2 gives (1.2,1.2,1.2). It is written only when it differs from the
        /// current scale.
        /// </summary>
        private void UpdateRiggedHelmetScale()
        {
            GameObject helmet = _vis != null ? _vis.m_helmetItemInstance : null;
            Transform root = helmet != null ? helmet.transform : null;
            if (root != _riggedHelmetRoot)
            {
                RestoreRiggedHelmetScale();
                if (root != null && _vis != null && HeadwearType(_vis.m_currentHelmetItemHash) == "casco"
                    && root.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    _riggedHelmetRoot = root;
                    _riggedHelmetOriginalScale = root.localScale;
                }
            }

            if (_riggedHelmetRoot == null)
                return;
            Vector3 applied = _riggedHelmetOriginalScale * ArmorHelmetMultiplier;
            if ((_riggedHelmetRoot.localScale - applied).sqrMagnitude > 1e-10f)
                _riggedHelmetRoot.localScale = applied;
            _riggedHelmetAppliedScale = applied;
            _riggedHelmetScaleApplied = true;
        }

        /// <summary>
        /// Returns the root of the shoulder item that is t or contains t. The shoulder field must
        /// hold an enumerable, and entries that are not live GameObjects are skipped.
        /// </summary>
        private Transform ShoulderItemRoot(Transform t)
        {
            if (_vis == null || ShoulderField == null || t == null) return null;
            if (!(ShoulderField.GetValue(_vis) is System.Collections.IEnumerable all)) return null;
            foreach (object o in all)
            {
                if (!(o is GameObject g) || g == null) continue;
                if (t == g.transform || t.IsChildOf(g.transform)) return g.transform;
            }
            return null;
        }

        /// <summary>
        /// Tests whether t is the hair or beard object or lies beneath it. Only when one of the two
        /// reflected fields is unresolved does it fall back to name prefixes, walking up from t and
        /// stopping before root.
        /// </summary>
        private bool IsInsideHairOrBeard(Transform t, Transform root)
        {
            GameObject hair = HairOrBeard(HairField);
            GameObject beard = HairOrBeard(BeardField);
            if (hair != null && (t == hair.transform || t.IsChildOf(hair.transform)))
                return true;
            if (beard != null && (t == beard.transform || t.IsChildOf(beard.transform)))
                return true;
            // With both fields resolved, the object test above is final and names are ignored.
            if (HairField != null && BeardField != null)
                return false;
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                if (cur.name.StartsWith("hair", StringComparison.OrdinalIgnoreCase)
                    || cur.name.StartsWith("beard", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Expresses each probe bone's rest matrix relative to the rest matrix of the first entry
        /// named "Hips". This makes poses from different renderers comparable. Without a Hips
        /// entry, into is left empty.
        /// </summary>
        private static void CaptureRestFromHips(Dictionary<Transform, Matrix4x4> rest, Dictionary<string, Matrix4x4> into)
        {
            into.Clear();
            Matrix4x4 hipRest = Matrix4x4.identity;
            bool hasHip = false;
            foreach (KeyValuePair<Transform, Matrix4x4> entry in rest)
            {
                if (entry.Key != null && entry.Key.name == "Hips")
                {
                    hipRest = entry.Value;
                    hasHip = true;
                    break;
                }
            }
            if (!hasHip)
                return;
            Matrix4x4 hipInv = hipRest.inverse;
            foreach (KeyValuePair<Transform, Matrix4x4> entry in rest)
            {
                if (entry.Key != null && Array.IndexOf(NativeHairProbeBones, entry.Key.name) >= 0)
                    into[entry.Key.name] = hipInv * entry.Value;
            }
        }

        /// <summary>
        /// Compares the translations of the bones present in both maps. Each must be within 3% of
        /// b's distance from the hips, and never less than 1e-6: a bone 0.5 units away, for
        /// example, allows 0.015. At least two shared bones are needed, so empty or barely
        /// overlapping maps never match.
        /// </summary>
        private static bool SameSkeleton(Dictionary<string, Matrix4x4> a, Dictionary<string, Matrix4x4> b)
        {
            int shared = 0;
            foreach (KeyValuePair<string, Matrix4x4> entry in b)
            {
                if (!a.TryGetValue(entry.Key, out Matrix4x4 other))
                    continue;
                Vector3 pb = entry.Value.GetColumn(3);
                Vector3 pa = other.GetColumn(3);
                if ((pa - pb).magnitude > Mathf.Max(pb.magnitude * 0.03f, 1e-6f))
                    return false;
                shared++;
            }
            return shared >= 2;
        }

        /// <summary>
        /// Hair counts as native when its hips-relative rest pose matches the race skeleton but not
        /// the human one. Renderers covered by the orc native-armor policy never count. Results are
        /// cached per renderer.
        /// </summary>
        private bool IsNativeHair(SkinnedMeshRenderer smr)
        {
            if (smr == null || _raceRestFromHips.Count == 0)
                return false;
            if (LNE_OrcNativeArmorPolicy.AppliesToRace(_race))
                return false;
            if (_nativeHairCache.TryGetValue(smr, out bool cached))
                return cached;
            // Once the cache holds more than 32 entries, keys whose renderer has been destroyed
            // are pruned; Unity's overloaded null test finds them.
            if (_nativeHairCache.Count > 32)
            {
                List<SkinnedMeshRenderer> dead = [];
                foreach (SkinnedMeshRenderer key in _nativeHairCache.Keys)
                    if (key == null) dead.Add(key);
                foreach (SkinnedMeshRenderer key in dead) _nativeHairCache.Remove(key);
            }
            Dictionary<string, Matrix4x4> own = new();
            CaptureRestFromHips(RestPoses(smr), own);
            bool native = SameSkeleton(own, _raceRestFromHips) && !SameSkeleton(own, _humanRestFromHips);
            _nativeHairCache[smr] = native;
            if (native)
                LNE_Logger.Debug("[LNE BonePositions] " + _race + ": " + smr.name + " está rigeado con el esqueleto de la raza; va en sus huesos, sin ajuste.");
            return native;
        }

        /// <summary>
        /// Reads only the cache filled by IsNativeHair and never computes a result itself. An
        /// object whose renderers were not checked yet is treated as not native.
        /// </summary>
        private bool IsNativeHairObject(GameObject go)
        {
            if (go == null) return false;
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (_nativeHairCache.TryGetValue(smr, out bool native) && native)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps bones back from proxies to the real bones through _boneByProxy, which undoes
        /// BindHair, and drops the renderer from _rebound. If orientation bones exist, it maps
        /// again onto those and records the skin for later handling.
        /// </summary>
        private void BindNativeHair(SkinnedMeshRenderer smr)
        {
            RemapSkinBones(smr, _boneByProxy);
            _rebound.Remove(smr);
            if (_orientByBone.Count > 0)
            {
                RemapSkinBones(smr, _orientByBone);
                _nativeArmorSkins.Add(smr);
            }
            smr.updateWhenOffscreen = true;
        }

        /// <summary>
        /// Replaces every fitted bone in the skin with a hair proxy child that carries that bone's
        /// fit. Proxies are shared per source bone. Races in ArmorOnlyRaces are skipped, and
        /// renderers already rebound are skipped too.
        /// </summary>
        private void BindHair(SkinnedMeshRenderer smr)
        {
            if (ArmorOnlyRaces.Contains(_race) || _rebound.Contains(smr))
                return;
            Transform[] bones = smr.bones;
            if (bones == null || bones.Length == 0)
                return;
            bool changed = false;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform src = bones[i];
                if (src == null || !_fit.TryGetValue(src, out UFit f))
                    continue;
                if (!_hairProxyByBone.TryGetValue(src, out Transform px) || px == null)
                {
                    GameObject go = new GameObject(HairPrefix + src.name);
                    px = go.transform;
                    px.SetParent(src, false);
                    px.localPosition = f.T;
                    px.localRotation = f.R;
                    px.localScale = HairBoneScaleFor(_race, f.S);
                    // Registering the proxy in _boneByProxy is what lets BindNativeHair map it
                    // back to the real bone.
                    _hairProxyByBone[src] = px;
                    _boneByProxy[px] = src;
                }
                bones[i] = px;
                changed = true;
            }
            // The edited array is assigned back to smr.bones so that the renderer uses the
            // proxies. _rebound is updated only if at least one bone was replaced.
            if (changed)
            {
                smr.bones = bones;
                smr.updateWhenOffscreen = true;
                _rebound.Add(smr);
            }
        }

        /// <summary>
        /// Matches only the hair or beard object itself, not its children. When a reflected field
        /// is unresolved, it falls back to name prefixes on t or any descendant, but never for a
        /// name containing "helmet".
        /// </summary>
        private bool IsHairOrBeard(Transform t)
        {
            if (t == null)
                return false;
            GameObject hair = HairOrBeard(HairField);
            GameObject beard = HairOrBeard(BeardField);
            if (hair != null && hair.transform == t)
                return true;
            if (beard != null && beard.transform == t)
                return true;
            if (HairField != null && BeardField != null)
                return false;
            if (t.name.IndexOf("helmet", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            foreach (Transform d in t.GetComponentsInChildren<Transform>(true))
            {
                string n = d.name;
                if (n.StartsWith("hair", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("beard", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void ApplyHairBeard()
        {
            ApplyHairOrBeard(HairOrBeard(HairField), false);
            ApplyHairOrBeard(HairOrBeard(BeardField), true);
        }

        /// <summary>
        /// Races under the orc policy keep scale 1. Otherwise the helmet scale is multiplied by an
        /// adjustment clamped to 0.3–3: with 1.1 and 5, for example, the result is 1.1 × 3 = 3.3.
        /// </summary>
        internal static float HairScaleFor(string race, float helmetScale, float adjustment)
            => LNE_OrcNativeArmorPolicy.AppliesToRace(race) ? 1f : helmetScale * Mathf.Clamp(adjustment, 0.3f, 3f);

        internal static Vector3 HairBoneScaleFor(string race, Vector3 fittedScale)
            => LNE_OrcNativeArmorPolicy.AppliesToRace(race) ? Vector3.one : fittedScale;

        /// <summary>
        /// The default (0,0,1) means no side shift, no up shift and a scale adjustment of 1.
        /// </summary>
        private Vector3 HairAdjustFor(bool beard)
        {
            if (_race != null && (beard ? BeardAdjustRaces : HairAdjustRaces).TryGetValue(_race, out Vector3 adjust))
                return adjust;
            return new Vector3(0, 0, 1f);
        }

        /// <summary>
        /// Captures the object's first-seen scale as its base, then poses it under its parent in
        /// one of three ways. The first case applies when the parent is a tracked attach point. The
        /// second applies when adjustment is on and the parent is "Head". Otherwise the object is
        /// reset to a neutral local pose.
        /// </summary>
        private void ApplyHairOrBeard(GameObject go, bool beard)
        {
            if (go == null)
                return;
            DisableHairCloth(go);
            Transform t = go.transform;
            Transform par = t.parent;
            if (par == null)
                return;
            if (!_hairBaseScale.TryGetValue(t, out Vector3 baseScale))
            {
                baseScale = t.localScale;
                _hairBaseScale[t] = baseScale;
            }
            // Adjustment is skipped for armor-only races and for hair that was found to be rigged
            // natively.
            bool ajustar = !ArmorOnlyRaces.Contains(_race) && !IsNativeHairObject(go);
            AttachEntry found = null;
            foreach (AttachEntry e in _attach)
            {
                if (e.T == par)
                {
                    found = e;
                    break;
                }
            }
            Vector3 adjust = ajustar ? HairAdjustFor(beard) : new Vector3(0, 0, 1f);
            Vector3 side = _helmetRightAxis * adjust.x;
            Vector3 up = _helmetUpAxis * adjust.y;
            float hairScale = HairScaleFor(_race, _helmetScale, adjust.z);
            if (found != null)
            {
                // The target pose is built in the parent's own parent space. Multiplying by the
                // inverse of the parent's local TRS brings it into the parent's space. The base
                // scale is applied last, so fitting multiplies the object's own scale and does not
                // replace it.
                Matrix4x4 off = Matrix4x4.TRS(par.localPosition, par.localRotation, par.localScale);
                Matrix4x4 pose = ajustar
                    ? Matrix4x4.TRS(_helmetOffset + found.P * _helmetScale + side + up, found.R, found.S * hairScale)
                    : Matrix4x4.TRS(found.P, found.R, found.S);
                Matrix4x4 m = off.inverse * pose * Matrix4x4.Scale(baseScale);
                t.localPosition = m.GetColumn(3);
                t.localRotation = m.rotation;
                t.localScale = m.lossyScale;
            }
            else if (ajustar && par.name == "Head")
            {
                t.localPosition = _helmetOffset + side + up;
                t.localRotation = Quaternion.identity;
                t.localScale = baseScale * hairScale;
            }
            else
            {
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = baseScale;
            }
        }

        /// <summary>
        /// Works only when NoHairCloth is set and HairPhysics is not. Each object is inspected
        /// once. After more than 16 entries, destroyed objects are pruned from the checked set. A
        /// component is recorded only if disabling it succeeded, so a restore never re-enables
        /// anything it did not switch off.
        /// </summary>
        private void DisableHairCloth(GameObject go)
        {
            if (go == null || HairPhysics || !NoHairCloth)
                return;
            if (_hairClothChecked.Contains(go))
                return;
            if (_hairClothChecked.Count > 16)
                _hairClothChecked.RemoveWhere(g => g == null);
            _hairClothChecked.Add(go);
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c != null && IsClothComponent(c) && !_hairClothDisabled.Contains(c))
                {
                    if (SetComponentEnabled(c, false))
                        _hairClothDisabled.Add(c);
                }
            }
            // The test uses the total count of disabled components across all objects, so cloth
            // motion may be cleared even when this object contributed none.
            if (_hairClothDisabled.Count > 0)
                ClearClothMotion(go.transform);
        }

        /// <summary>
        /// Clearing the checked set as well means objects are inspected again the next time
        /// DisableHairCloth runs.
        /// </summary>
        private void RestoreHairCloth()
        {
            foreach (Component c in _hairClothDisabled)
            {
                if (c != null)
                    SetComponentEnabled(c, true);
            }
            _hairClothDisabled.Clear();
            _hairClothChecked.Clear();
        }

        /// <summary>
        /// Returns each tracked object to zero position, identity rotation and its captured base
        /// scale. Clearing the map makes the next ApplyHairOrBeard recapture the base scale.
        /// </summary>
        private void RestoreHairBeard()
        {
            foreach (KeyValuePair<Transform, Vector3> kv in _hairBaseScale)
            {
                if (kv.Key == null)
                    continue;
                kv.Key.localPosition = Vector3.zero;
                kv.Key.localRotation = Quaternion.identity;
                kv.Key.localScale = kv.Value;
            }
            _hairBaseScale.Clear();
        }

        /// <summary>
        /// Bones are put back to their human positions before the fitted state is restored. The
        /// small-body state is restored only if this instance still owns it. Every proxy created in
        /// SetupArmorFit and BindHair is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            RestoreHipsDrop();
            if (_small != null && _small.Owner == this)
                _small.Restore();
            _small = null;
            for (int i = 0; i < _bones.Count; i++)
            {
                if (_bones[i] != null)
                    _bones[i].localPosition = _humanPositions[i];
            }
            RestoreArmor();
            RestoreAttachPoints();
            RestoreHairBeard();
            RestoreRiggedHelmetScale();
            RestoreOrientBones();
            foreach (Transform px in _proxyByBone.Values)
            {
                if (px != null)
                    Destroy(px.gameObject);
            }
            if (_headwearHeadProxy != null)
                Destroy(_headwearHeadProxy.gameObject);
            _headwearHeadProxy = null;
            _headwearHeadBone = null;
            if (_softHipsProxy != null)
                Destroy(_softHipsProxy.gameObject);
            _softHipsProxy = null;
            _hipsBone = null;
            _proxyByBone.Clear();
            _boneByProxy.Clear();
            foreach (Transform px in _capeProxyByBone.Values)
            {
                if (px != null)
                    Destroy(px.gameObject);
            }
            _capeProxyByBone.Clear();
            _boneByCapeProxy.Clear();
            foreach (Transform px in _hairProxyByBone.Values)
            {
                if (px != null)
                    Destroy(px.gameObject);
            }
            _hairProxyByBone.Clear();
            DestroyCapeRig();
            // The cape body receives 2 when _rigUsedByMagica is set and 0 otherwise.
            _capeBody?.Destroy(_rigUsedByMagica ? 2f : 0f);
            _capeBody = null;
            // Shared statics are cleared only if they still point at this instance or this race,
            // so a newer instance's registration is not removed.
            if (_vis != null && ByVis.TryGetValue(_vis, out LNE_RaceBonePositions me) && me == this)
                ByVis.Remove(_vis);
            if (ActiveRace == _race)
                ActiveRace = null;
        }

        /// <summary>
        /// Builds the union of race and human bones. If calibration fails, it stops and leaves
        /// _fitReady false, so LateUpdate skips all fitting.
        /// </summary>
        private void SetupArmorFit(Dictionary<Transform, Matrix4x4> raceRest, Dictionary<Transform, Matrix4x4> humanRest, string racePrefab)
        {
            foreach (Transform b in raceRest.Keys)
                _boneSet.Add(b);
            foreach (Transform b in humanRest.Keys)
                _boneSet.Add(b);

            if (!Calibrate(raceRest, humanRest, racePrefab))
                return;

            foreach (Transform b in _boneSet)
            {
                if (_profile.Fit.TryGetValue(b.name, out BoneFit f))
                {
                    _fit[b] = new UFit
                    {
                        S = ConvertScale(f.S),
                        T = ConvertVector(f.T),
                        R = ConvertRotation(f.R)
                    };
                }
            }

            // A finger without its own fit inherits a uniform scale from the nearest ancestor
            // whose name ends in "Hand" and which has a fit. That scale is the average of the
            // ancestor's three axes: (1.2,0.9,0.9) gives 1.0. Finger translation and rotation stay
            // neutral.
            foreach (Transform b in _boneSet)
            {
                if (_fit.ContainsKey(b) || !IsFinger(b.name))
                    continue;
                Transform parent = b.parent;
                while (parent != null && !parent.name.EndsWith("Hand", StringComparison.Ordinal))
                    parent = parent.parent;
                if (parent == null || !_fit.TryGetValue(parent, out UFit pf))
                    continue;
                Vector3 ps = pf.S;
                float avg = (ps.x + ps.y + ps.z) / 3f;
                _fit[b] = new UFit { S = Vector3.one * avg, T = Vector3.zero, R = Quaternion.identity };
            }

            _helmetScale = _profile.HelmetScale;
            _helmetOffset = ConvertVector(_profile.HelmetOffset);
            _helmetForwardAxis = ConvertVector(_profile.HelmetForwardAxis);
            _helmetUpAxis = ConvertVector(_profile.HelmetUpAxis);
            // The right axis is cross(up, forward), normalized and then given the forward axis's
            // length. Hair offsets along it are therefore in the same units as the forward axis.
            _helmetRightAxis = Vector3.Cross(_helmetUpAxis, _helmetForwardAxis).normalized * _helmetForwardAxis.magnitude;
            // Creates one proxy child per fitted bone and records the proxy-to-bone mapping that
            // the rebinding code relies on.
            foreach (Transform b in _fit.Keys)
            {
                GameObject px = new GameObject(ProxyPrefix + b.name);
                px.transform.SetParent(b, false);
                _proxyByBone[b] = px.transform;
                _boneByProxy[px.transform] = b;
            }
            foreach (Transform b in _fit.Keys)
            {
                if (b != null && b.name == "Head")
                {
                    _headwearHeadBone = b;
                    break;
                }
            }
            // Rigged headwear uses the profile's RiggedHeadwear fit when there is one, and
            // otherwise the Head bone's fit. Its base comes from the same source, falling back to
            // the profile's "Head" entry.
            if (_headwearHeadBone != null)
            {
                BoneFit cabeza = _profile.RiggedHeadwear;
                _headwearHeadFit = cabeza != null
                    ? new UFit { S = ConvertScale(cabeza.S), T = ConvertVector(cabeza.T), R = ConvertRotation(cabeza.R) }
                    : _fit[_headwearHeadBone];
                _headwearBase = cabeza
                    ?? (_profile.Fit.TryGetValue("Head", out BoneFit sinAjustes) ? sinAjustes : null);
                GameObject px = new("LNE_ArmorFit_Head_Headwear");
                px.transform.SetParent(_headwearHeadBone, false);
                _headwearHeadProxy = px.transform;
                _boneByProxy[_headwearHeadProxy] = _headwearHeadBone;
            }
            foreach (Transform b in _fit.Keys)
            {
                if (b != null && b.name == "Hips")
                {
                    _hipsBone = b;
                    break;
                }
            }
            if (_hipsBone != null)
            {
                GameObject px = new("LNE_ArmorFit_Hips_Soft");
                px.transform.SetParent(_hipsBone, false);
                _softHipsProxy = px.transform;
                _boneByProxy[_softHipsProxy] = _hipsBone;
            }
            // Proxy settings must be applied before _fitReady is set, because LateUpdate starts
            // fitting as soon as the flag is true.
            ApplyProxySettings();
            _fitReady = true;
            ActiveRace = racePrefab;
            ActiveHelmetScale = _helmetScale;
            ActiveHelmetOffset = _profile.HelmetOffset;
            LNE_Logger.Debug("[LNE ArmorFit] " + racePrefab + ": " + _fit.Count + " huesos de ajuste creados.");
        }
    }
}
