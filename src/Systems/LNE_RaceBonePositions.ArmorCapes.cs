/*
 * Adjusts how a race body carries equipment. It converts typed hand-item offsets into bone-local
 * offsets per race and moves armor, hair and cape skinned meshes onto proxy or shadow bones,
 * recording what it changed so the restore methods can undo it. Capes take one of two routes:
 * per-bone proxies placed from human rest positions relative to Spine2, or a scaled shadow copy of
 * the spine rig that follows the real skeleton. SetupCapeOffsets must fill _capeHumanRel first,
 * because both cape routes and the rig builder skip bones missing from it. RestoreArmor reverses
 * armor, capes, disabled cloth components and scaled colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        /// <summary>
        /// Turns a typed offset into a bone-local offset for the current race and stores both. A
        /// null key means the item category of the right-hand item. Hand 1 is used only for the two
        /// left keys. The returned text is shown to the player, and null means nothing to show.
        /// </summary>
        private string ApplyHandItemOffset(string key, Vector3 typed, bool remove, Transform root)
        {
            if (key == null)
            {
                string itemKey = ItemCategory(HeldItemHash(0));
                // A missing or left-hand category cannot be adjusted this way, so the player is
                // asked to draw a right-hand weapon.
                if (string.IsNullOrEmpty(itemKey) || itemKey == LeftBow || itemKey == LeftGeneral) return "Saca el arma que quieres ajustar (en la mano derecha) y vuelve a escribirlo.";
                key = itemKey;
            }

            int hand = key == LeftGeneral || key == LeftBow ? 1 : 0;
            Transform bone = null;
            // Takes the first attachment entry on the chosen hand; its bone is the space the
            // offset is stored in.
            foreach (AttachEntry entry in _attach)
            {
                if (entry.T == null || entry.Bone == null || HandIndex(entry.T) != hand) continue;
                bone = entry.Bone;
                break;
            }
            if (bone == null) return "No encontré el punto de la mano " + (hand == 0 ? "derecha" : "izquierda") + ".";

            Dictionary<string, HandOffset> raceValues;
            // On the first edit for a race, the live table is seeded with a copy of the stored
            // race values, or of the defaults, so later edits never change those sources.
            if (!HandItemOffsetLive.TryGetValue(_race, out raceValues))
            {
                Dictionary<string, HandOffset> storedValues;
                raceValues = HandItemOffsetRaces.TryGetValue(_race, out storedValues) ? new Dictionary<string, HandOffset>(storedValues) : new Dictionary<string, HandOffset>(_defaultHandOffsets);
                HandItemOffsetLive[_race] = raceValues;
            }
            if (remove)
            {
                // Once the key is gone, the item falls back to the general value again, as the
                // message says.
                raceValues.Remove(key);
                LNE_Logger.Debug("[LNE BonePositions] " + _race + " " + key + ": sin valor propio (usa \"arma\").");
                return "LNE: " + key + " vuelve a usar weaponpos.";
            }
            HandOffset current;
            // A right-hand specific key with no value of its own starts from the RightGeneral
            // entry, so the first edit is relative to what the item already shows; anything else
            // starts from zero.
            if (!raceValues.TryGetValue(key, out current)) current = hand == 0 && key != RightGeneral && raceValues.TryGetValue(RightGeneral, out HandOffset generalOffset) ? generalOffset : new HandOffset(Vector3.zero, Vector3.zero);

            // El vector se aplica como delta al offset PROPIO del tipo (o al "arma"
            // por defecto si no tiene propio), expresado en el espacio del jugador y
            // NO en el del hueso.
            Vector3 step = typed - current.Typed;
            // Player-relative z points the other way for the left hand, so it is mirrored.
            float sign = hand == 0 ? 1f : -1f;
            // Maps typed x, y, z to forward, up and right of root. Example: current (0.1, 0, 0),
            // typed (0.15, 0, 0.02) gives step (0.05, 0, 0.02), which is forward*0.05 + right*0.02
            // for the right hand and right*-0.02 for the left.
            Vector3 worldStep = root.forward * step.x + root.up * step.y + root.right * (step.z * sign);
            // Only the delta is converted with the bone's current orientation and added to the
            // stored local value. A typed vector of about zero resets the local offset exactly
            // instead of keeping accumulated rounding.
            Vector3 local = typed.sqrMagnitude < 0.0000001f ? Vector3.zero : current.Local + bone.InverseTransformVector(worldStep);
            raceValues[key] = new HandOffset(local, typed);
            CultureInfo inv = CultureInfo.InvariantCulture;
            LNE_Logger.Debug("[LNE BonePositions] " + _race + " [\"" + key + "\"] " + typed.x.ToString("0.####", inv) + " " + typed.y.ToString("0.####", inv) + " " + typed.z.ToString("0.####", inv) + " -> en el hueso " + local.x.ToString("0.#####", inv) + ", " + local.y.ToString("0.#####", inv) + ", " + local.z.ToString("0.#####", inv));
            // Only right-hand specific keys get a confirmation message; general and left keys
            // return null.
            return hand == 0 && key != RightGeneral ? "LNE: ajustando " + key : null;
        }

        /// <summary>
        /// Builds a status suffix for the active race's weapon offsets. It reads live edits first,
        /// then the stored race table, then the local player's instance. It returns an empty string
        /// when there is no race or no values.
        /// </summary>
        internal static string HandItemOffsetStatus()
        {
            string race = ActiveRace;
            if (race == null) return "";
            Dictionary<string, HandOffset> values = HandItemOffsetLive.TryGetValue(race, out Dictionary<string, HandOffset> liveValues) ? liveValues : HandItemOffsetRaces.TryGetValue(race, out Dictionary<string, HandOffset> storedValues) ? storedValues : null;
            if (values == null && Player.m_localPlayer != null) values = ForVis(Player.m_localPlayer.m_visEquipment)?.HandOffsets();
            if (values == null || values.Count == 0) return "";

            CultureInfo inv = CultureInfo.InvariantCulture;
            // "(raza)" marks values that are not live edits, including those taken from the
            // player's instance.
            StringBuilder status = new StringBuilder(" | armas" + (liveValues == null ? " (raza)" : "") + ":");
            foreach (KeyValuePair<string, HandOffset> entry in values)
            {
                Vector3 v = entry.Value.Typed;
                // Each entry prints as " key x y z;" with up to three decimals in invariant
                // culture, so the decimal separator is always a dot.
                status.Append(' ').Append(entry.Key).Append(' ').Append(v.x.ToString("0.###", inv)).Append(' ').Append(v.y.ToString("0.###", inv)).Append(' ').Append(v.z.ToString("0.###", inv)).Append(';');
            }
            return status.ToString();
        }

        /// <summary>
        /// Drops live edits for every race; the next ApplyHandItemOffset reseeds from stored values
        /// or defaults.
        /// </summary>
        internal static void ResetHandItemOffsets() => HandItemOffsetLive.Clear();

        internal static void ResetBackItemOffsets()
        {
            BackItemOffsetLive.Clear();
            BackItemTypeOffsetLive.Clear();
        }

        /// <summary>
        /// True only when the policy covers this race and the item hash is one of its native items.
        /// </summary>
        internal bool UsesNativeArmor(int itemHash) => LNE_OrcNativeArmorPolicy.AppliesToRace(_race) && LNE_OrcNativeArmorPolicy.IsNativeItem(itemHash);

        /// <summary>
        /// Rebinds every skinned mesh under root, inactive ones included, to this race's proxies.
        /// It sends hair, native skin and capes to their own binders, and records changed armor in
        /// _rebound.
        /// </summary>
        private void ScanArmor(Transform root)
        {
            // Runs first so the headwear proxy and head bone checked below are current.
            ApplyHeadwearProxy();
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The player's own body, meshes under this component and race visuals are not
                // equipment and are left alone.
                if (smr == null || smr == _playerBody || smr.transform.IsChildOf(transform)) continue;
                if (IsUnderRaceVisual(smr.transform, root)) continue;

                if (IsInsideHairOrBeard(smr.transform, root))
                {
                    if (IsNativeHair(smr)) BindNativeHair(smr);
                    else BindHair(smr);
                    continue;
                }

                if (LNE_OrcNativeArmorPolicy.Bypass(_race, smr.transform, false))
                {
                    BindNativeSkin(smr);
                    continue;
                }

                bool cloth = HasCloth(smr.transform);
                // Shoulder items and cloth can only be treated as capes once SetupCapeOffsets has
                // filled _capeHumanRel; CapeMode 0 turns cape handling off.
                Transform shoulderItem = _capeHumanRel.Count > 0 ? ShoulderItemRoot(smr.transform) : null;
                if ((shoulderItem != null || cloth && _capeHumanRel.Count > 0) && CapeMode != 0) { BindCape(smr, shoulderItem != null ? shoulderItem : ItemRoot(smr.transform, root)); continue; }

                // Ropa cloth (Magica o joint): la mantiene viva su dinámica y lee sus propios
                // huesos con la mesh y el rig de la raza juntos — un atado por piezas la
                // desincroniza.
                if (cloth) continue;

                Transform[] bones = smr.bones;
                if (bones == null || bones.Length == 0) continue;

                // Headwear and soft-hip remaps are checked before the general proxy map, so for
                // the head and hips bones they take precedence.
                bool headwear = _headwearHeadProxy != null && IsHelmetPiece(smr.transform);
                bool softHips = _softHipsProxy != null && SoftHipsStretch > 0f && IsSoftHipsPiece(smr.transform);
                bool changed = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (headwear && bones[i] != null && bones[i] == _headwearHeadBone)
                    {
                        bones[i] = _headwearHeadProxy;
                        changed = true;
                    }
                    else if (softHips && bones[i] != null && bones[i] == _hipsBone)
                    {
                        bones[i] = _softHipsProxy;
                        changed = true;
                    }
                    else if (bones[i] != null && _proxyByBone.TryGetValue(bones[i], out Transform proxy) && proxy != null)
                    {
                        bones[i] = proxy;
                        changed = true;
                    }
                }
                if (!changed) continue;
                // The edited array is assigned back so the renderer uses the new bones.
                // updateWhenOffscreen keeps its bounds recomputed while the proxies move.
                smr.bones = bones;
                smr.updateWhenOffscreen = true;
                _rebound.Add(smr);
            }
        }

        /// <summary>
        /// Puts the real bones back on every renderer in _rebound through _boneByProxy, skipping
        /// destroyed ones, then undoes capes and hair cloth.
        /// </summary>
        private void RestoreArmor()
        {
            foreach (SkinnedMeshRenderer smr in _rebound)
            {
                if (smr == null) continue;
                Transform[] bones = smr.bones;
                bool changed = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null && _boneByProxy.TryGetValue(bones[i], out Transform real))
                    {
                        bones[i] = real;
                        changed = true;
                    }
                }
                if (changed) smr.bones = bones;
            }
            _rebound.Clear();
            RestoreCapes();
            RestoreHairCloth();
        }

        /// <summary>
        /// Records cape placement data from two rest-pose tables keyed by the same transforms. For
        /// each bone it stores the human position relative to the human Spine2, and the inverse
        /// race rest matrix. Nothing is stored without a Spine2 present in both tables.
        /// </summary>
        private void SetupCapeOffsets(Dictionary<Transform, Matrix4x4> restP, Dictionary<Transform, Matrix4x4> humanRest)
        {
            Transform spine2 = null, neck = null, leftToe = null, rightToe = null;
            foreach (Transform t in restP.Keys)
            {
                if (t == null) continue;
                if (t.name == "Spine2") spine2 = t;
                else if (t.name == "Neck") neck = t;
                else if (t.name == "LeftToeBase") leftToe = t;
                else if (t.name == "RightToeBase") rightToe = t;
            }
            if (spine2 == null || !humanRest.TryGetValue(spine2, out Matrix4x4 human0)) return;
            // Column 3 of a transform matrix is its translation, so this is the human Spine2
            // position.
            Vector3 anchor = human0.GetColumn(3);
            _capeAnchorRace = restP[spine2].GetColumn(3);
            foreach (KeyValuePair<Transform, Matrix4x4> kv in restP)
            {
                if (kv.Key == null || !humanRest.TryGetValue(kv.Key, out Matrix4x4 human)) continue;
                Vector3 rel = (Vector3)human.GetColumn(3) - anchor;
                _capeHumanRel[kv.Key] = rel;
                _capeRestInv[kv.Key] = kv.Value.inverse;
            }
            if (neck != null && leftToe != null && rightToe != null &&
                humanRest.TryGetValue(neck, out Matrix4x4 humanNeck) && humanRest.TryGetValue(leftToe, out Matrix4x4 humanLeft) && humanRest.TryGetValue(rightToe, out Matrix4x4 humanRight))
            {
                // The torso length runs from the neck to the midpoint between the two toe bases.
                Vector3 humanSpine = ((Vector3)humanLeft.GetColumn(3) + (Vector3)humanRight.GetColumn(3)) * 0.5f;
                Vector3 raceSpine = ((Vector3)restP[leftToe].GetColumn(3) + (Vector3)restP[rightToe].GetColumn(3)) * 0.5f;
                float humanTorso = ((Vector3)humanNeck.GetColumn(3) - humanSpine).magnitude;
                float raceTorso = ((Vector3)restP[neck].GetColumn(3) - raceSpine).magnitude;
                // Example: human torso 1.5 and race torso 1.2 give 0.8; a race torso of 2.0 gives
                // 1.33, clamped to 1.2. A zero-length human torso leaves the previous auto scale
                // as it was.
                if (humanTorso > 0.000001f) _capeAutoScale = Mathf.Clamp(raceTorso / humanTorso, 0.4f, 1.2f);
            }
        }

        /// <summary>
        /// Moves one cape renderer onto cape bones and sets the item's cloth simulation for the
        /// current CapeMode. Mode 1 keeps cloth scaled, mode 3 hides the mesh, and other modes
        /// disable the Cloth component. Renderers already in _capes are skipped.
        /// </summary>
        private void BindCape(SkinnedMeshRenderer smr, Transform itemRoot)
        {
            if (_capes.Contains(smr)) return;
            Transform[] bones = smr.bones;
            if (bones == null || bones.Length == 0) return;
            float factor = CapeRigFactor();
            bool raceShape = _race != null && CapeRigRaceShape.Contains(_race);
            // The shadow rig is used in mode 1, or in mode 2 for race-shape races, and only if it
            // can be built. Otherwise per-bone proxies are used.
            bool useRig = (CapeMode == 1 || CapeMode == 2 && raceShape) && EnsureCapeRig(factor);
            bool changed = false;
            for (int i = 0; i < bones.Length; i++)
            {
                if (useRig)
                {
                    if (bones[i] != null && _capeRigByReal.TryGetValue(bones[i], out Transform shadow)) { bones[i] = shadow; changed = true; }
                    continue;
                }
                Transform original = bones[i];
                if (original == null || !_capeHumanRel.TryGetValue(original, out Vector3 rel)) continue;
                // One proxy child per real bone is created on first use and reused by later capes.
                // _boneByCapeProxy lets RestoreCapes map it back.
                if (!_capeProxyByBone.TryGetValue(original, out Transform proxy) || proxy == null)
                {
                    GameObject go = new GameObject(CapePrefix + original.name);
                    proxy = go.transform;
                    proxy.SetParent(original, false);
                    _capeProxyByBone[original] = proxy;
                    _boneByCapeProxy[proxy] = original;
                }
                // Places the proxy at the race Spine2 plus the scaled human offset, converted into
                // the bone's rest-local space. Example: rel (0, 0.3, 0) with factor 0.8 targets
                // anchor + (0, 0.24, 0).
                proxy.localPosition = _capeRestInv[original].MultiplyPoint3x4(_capeAnchorRace + rel * factor);
                proxy.localRotation = Quaternion.identity;
                proxy.localScale = Vector3.one * factor;
                bones[i] = proxy;
                changed = true;
            }
            // When no bone was remapped, neither cloth nor rendering is touched.
            if (!changed) return;
            // Looked up before the bones change, so it can be excluded from the item-wide disable
            // below and handled by mode.
            Component cloth = smr.GetComponent("Cloth");
            smr.bones = bones;
            smr.updateWhenOffscreen = true;
            _capes.Add(smr);
            if (itemRoot != null) foreach (Component c in itemRoot.GetComponentsInChildren<Component>(true))
            {
                // Skips the renderer's own Cloth, components already disabled, and Magica
                // components that PrepareMagicaCape registered to keep running on the rig.
                if (c == null || c == cloth || !IsClothComponent(c) || _capeDisabled.Contains(c) || _rigMagicaComponents.Contains(c)) continue;
                // Mode 1 keeps non-Magica cloth running and disables only Magica components.
                if (CapeMode == 1 && !c.GetType().Name.StartsWith("Magica", StringComparison.Ordinal)) continue;
                if (SetComponentEnabled(c, false)) _capeDisabled.Add(c);
            }
            if (CapeMode == 1 && cloth != null)
            {
                // The original scale is stored before scaling, so RestoreCapes can put it back.
                _capeScale[smr] = smr.transform.localScale;
                smr.transform.localScale = smr.transform.localScale * factor;
                if (useRig) ScaleClothColliders(cloth, factor);
                ClearClothMotion(smr.transform);
            }
            else if (cloth != null && SetComponentEnabled(cloth, false)) _capeCloth[smr] = cloth;
            if (CapeMode == 3) { smr.forceRenderingOff = true; _capeHidden.Add(smr); }
        }

        /// <summary>
        /// An explicit positive CapeScale always wins. Race-shape races then use their per-race
        /// size, or 1. Other races use the auto scale from SetupCapeOffsets.
        /// </summary>
        private float CapeRigFactor()
        {
            if (_race != null && CapeRigRaceShape.Contains(_race)) return CapeScale > 0f ? CapeScale : CapeRaceShapeScale.TryGetValue(_race, out float size) ? size : 1f;
            return CapeScale > 0f ? CapeScale : _capeAutoScale;
        }

        /// <summary>
        /// Local position for a shadow bone. Race-shape races use race or human locals divided by
        /// the rig scale, which cancels the factor k applied at the rig root. Others use human
        /// locals, so the root scale shrinks or grows them. The divisor is clamped to 0.01 to avoid
        /// dividing by zero.
        /// </summary>
        private Vector3 CapeRigLocalPosition(Transform real)
        {
            bool raceShape = _race != null && CapeRigRaceShape.Contains(_race);
            if (raceShape && _raceLocal.TryGetValue(real, out Vector3 raceLocal)) return raceLocal / Mathf.Max(_capeRigScale, 0.01f);
            Vector3 human = _humanLocal.TryGetValue(real, out Vector3 saved) ? saved : real.localPosition;
            return raceShape ? human / Mathf.Max(_capeRigScale, 0.01f) : human;
        }

        /// <summary>
        /// Builds the shadow rig once, or rescales it when k has changed, and returns whether a
        /// usable rig exists.
        /// </summary>
        private bool EnsureCapeRig(float k)
        {
            if (_capeRig != null)
            {
                // On a scale change, race-shape shadows are repositioned because their local
                // positions depend on _capeRigScale.
                if (!Mathf.Approximately(_capeRigScale, k) && _capeRigArmature != null)
                {
                    _capeRig.localScale = _capeRigArmature.localScale * k;
                    _capeRigScale = k;
                    if (_race != null && CapeRigRaceShape.Contains(_race)) foreach (KeyValuePair<Transform, Transform> bone in _capeRigByReal)
                    {
                        if (bone.Key != null && bone.Value != null) bone.Value.localPosition = CapeRigLocalPosition(bone.Key);
                    }
                }
                return true;
            }

            // Esquema de columna por nombre.
            Transform hips = null, spine2 = null;
            foreach (Transform real in _capeHumanRel.Keys)
            {
                if (real == null) continue;
                if (real.name == "Hips") hips = real;
                else if (real.name == "Spine2") spine2 = real;
            }
            // Hips needs a parent (the armature) and a grandparent (where the rig is attached as
            // its sibling).
            if (hips == null || spine2 == null || hips.parent == null || hips.parent.parent == null) return false;

            _capeRigArmature = hips.parent;
            GameObject go = new GameObject("LNE_RaceCapeRig_Rig");
            _capeRig = go.transform;
            // The rig mirrors the armature's local placement with its scale multiplied by k.
            _capeRig.SetParent(_capeRigArmature.parent, false);
            _capeRig.localPosition = _capeRigArmature.localPosition;
            _capeRig.localRotation = _capeRigArmature.localRotation;
            _capeRig.localScale = _capeRigArmature.localScale * k;
            _capeRigScale = k;
            BuildCapeRigBone(hips, _capeRig);
            _capeRigHipsReal = hips;
            _capeRigHipsShadow = _capeRigByReal[hips];
            _capeRigSpine2Real = spine2;
            // Spine2 has a shadow only if it is reachable from Hips through bones in
            // _capeHumanRel; without one the rig cannot be anchored and is discarded.
            if (!_capeRigByReal.TryGetValue(spine2, out _capeRigSpine2Shadow)) { DestroyCapeRig(); return false; }
            UpdateCapeRig();
            return true;
        }

        /// <summary>
        /// Recursively copies real and its cape-relevant descendants under shadowParent. Both maps
        /// and the parallel _capeRigReal/_capeRigShadow lists are filled, so the lists share
        /// indices.
        /// </summary>
        private void BuildCapeRigBone(Transform real, Transform shadowParent)
        {
            GameObject go = new GameObject(CapeRigPrefix + real.name);
            Transform shadow = go.transform;
            shadow.SetParent(shadowParent, false);
            shadow.localPosition = CapeRigLocalPosition(real);
            shadow.localRotation = real.localRotation;
            // Escala propia de cada hueso para que el árbol apunte hacia donde miran los reales.
            shadow.localScale = real.localScale;
            _capeRigByReal[real] = shadow;
            _realByCapeRig[shadow] = real;
            _capeRigReal.Add(real);
            _capeRigShadow.Add(shadow);
            for (int i = 0; i < real.childCount; i++)
            {
                Transform child = real.GetChild(i);
                if (child != null && _capeHumanRel.ContainsKey(child)) BuildCapeRigBone(child, shadow);
            }
        }

        // Rotación local del rig = la del original; solo las caderas copian su posición,
        // y el delta entre la Spine2 real y la sombra traslada la raíz del rig.
        private void UpdateCapeRig()
        {
            if (_capeRig == null || _capeRigSpine2Real == null || _capeRigSpine2Shadow == null) return;
            for (int i = 0; i < _capeRigReal.Count; i++)
            {
                Transform real = _capeRigReal[i];
                Transform shadow = _capeRigShadow[i];
                if (real != null && shadow != null) shadow.localRotation = real.localRotation;
            }
            if (_capeRigHipsReal != null && _capeRigHipsShadow != null) _capeRigHipsShadow.localPosition = _race != null && CapeRigRaceShape.Contains(_race) ? _capeRigHipsReal.localPosition / Mathf.Max(_capeRigScale, 0.01f) : _capeRigHipsReal.localPosition;
            if (_capeRigArmature != null) _capeRig.localRotation = _capeRigArmature.localRotation;
            // Moving the root by the world gap between the real and shadow Spine2 makes them
            // coincide after rotations and hips position are copied.
            _capeRig.position += _capeRigSpine2Real.position - _capeRigSpine2Shadow.position;
            // Refreshing body colliders after the move keeps them on the updated rig.
            _capeBody?.Refresh();
        }

        /// <summary>
        /// Returns the instance registered for this equipment, or null when it is missing or
        /// destroyed.
        /// </summary>
        internal static LNE_RaceBonePositions ForVis(VisEquipment vis)
        {
            if (vis != null && ByVis.TryGetValue(vis, out LNE_RaceBonePositions instance) && instance != null) return instance;
            return null;
        }

        internal bool UsesRaceCapes => _fitReady && CapeMode == 1 && RaceCapes;

        /// <summary>
        /// Creates the cape body colliders once, on the owner player or else the equipment
        /// transform, from the cape bones, with per-race factors when present. Returns null if
        /// neither transform exists.
        /// </summary>
        internal LNE_CapeBodyColliders EnsureCapeBodyColliders()
        {
            if (_capeBody != null) return _capeBody;
            Transform self = _ownerPlayer != null ? _ownerPlayer.transform : _vis != null ? _vis.transform : null;
            if (self == null) return null;
            _capeBody = LNE_CapeBodyColliders.Create(self, _capeHumanRel.Keys, _race != null && CapeColliderFactors.TryGetValue(_race, out float[] factors) ? factors : null);
            return _capeBody;
        }

        /// <summary>
        /// Rebinds every skinned mesh of a Magica cape item onto the shadow rig and returns a
        /// bone-name-to-shadow map. It returns null when race capes are off, the item is null or
        /// the rig cannot be built.
        /// </summary>
        internal Dictionary<string, Transform> PrepareMagicaCape(GameObject item, IEnumerable<Component> clothComponents)
        {
            if (!UsesRaceCapes || item == null) return null;
            float factor = CapeRigFactor();
            if (!EnsureCapeRig(factor)) return null;
            // The name map is built once per rig; DestroyCapeRig clears it. With duplicate bone
            // names, the last one wins.
            if (_capeRigBoneMap == null)
            {
                _capeRigBoneMap = new Dictionary<string, Transform>();
                foreach (KeyValuePair<Transform, Transform> bone in _capeRigByReal)
                {
                    if (bone.Key != null && bone.Value != null) _capeRigBoneMap[bone.Key.name] = bone.Value;
                }
            }
            foreach (SkinnedMeshRenderer smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] smrBones = smr.bones;
                if (smrBones == null) continue;
                for (int i = 0; i < smrBones.Length; i++)
                {
                    if (smrBones[i] != null && _capeRigByReal.TryGetValue(smrBones[i], out Transform shadow)) smrBones[i] = shadow;
                }
                smr.bones = smrBones;
                // The root bone is moved as well, so bounds and skinning stay in the same rig.
                if (smr.rootBone != null && _capeRigByReal.TryGetValue(smr.rootBone, out Transform shadowRoot)) smr.rootBone = shadowRoot;
                smr.updateWhenOffscreen = true;
                _rigMagicaCapes.Add(smr);
            }
            foreach (Component c in clothComponents)
            {
                // Registered components are skipped by BindCape's disable pass.
                if (c != null) _rigMagicaComponents.Add(c);
            }
            // Makes DestroyCapeRig delay destroying the rig.
            _rigUsedByMagica = true;
            return _capeRigBoneMap;
        }

        /// <summary>
        /// Reads the shoulder item list through reflection. If any entry has cloth in its children,
        /// the shoulder hash field is set to -1. Nothing happens if either field or the equipment
        /// is missing.
        /// </summary>
        private void ForceClothReattach()
        {
            if (_vis == null || ShoulderHashField == null || ShoulderField == null) return;
            object raw = ShoulderField.GetValue(_vis);
            if (!(raw is IEnumerable list)) return;
            bool match = false;
            foreach (object entry in list)
            {
                if (entry is GameObject go && go != null && HasClothInChildren(go.transform)) { match = true; break; }
            }
            if (match) ShoulderHashField.SetValue(_vis, -1);
        }

        /// <summary>
        /// Scales a cloth component's capsule and sphere colliders by k, found through reflection.
        /// Sphere entries are pairs whose "first" and "second" are read as properties or fields.
        /// </summary>
        private void ScaleClothColliders(Component cloth, float k)
        {
            List<Collider> colliders = new List<Collider>();
            object capsules = cloth.GetType().GetProperty("capsuleColliders")?.GetValue(cloth, null);
            if (capsules is CapsuleCollider[] caps) colliders.AddRange(caps);
            object spheres = cloth.GetType().GetProperty("sphereColliders")?.GetValue(cloth, null);
            if (spheres is Array sphs)
            {
                foreach (object pair in sphs)
                {
                    if (pair == null) continue;
                    foreach (string name in new[] { "first", "second" })
                    {
                        object value = pair.GetType().GetProperty(name)?.GetValue(pair, null) ?? pair.GetType().GetField(name)?.GetValue(pair);
                        if (value is SphereCollider sp) colliders.Add(sp);
                    }
                }
            }
            foreach (Collider c in colliders)
            {
                // A collider already recorded is neither recorded nor scaled again, so repeated
                // calls don't compound and the first originals are kept.
                if (c == null || _clothColliders.ContainsKey(c)) continue;
                if (c is CapsuleCollider capsule)
                {
                    _clothColliders[c] = new ColliderOriginal { Radius = capsule.radius, Height = capsule.height, Center = capsule.center };
                    capsule.radius *= k;
                    capsule.height *= k;
                    capsule.center *= k;
                }
                else if (c is SphereCollider sphere)
                {
                    _clothColliders[c] = new ColliderOriginal { Radius = sphere.radius, Center = sphere.center };
                    sphere.radius *= k;
                    sphere.center *= k;
                }
            }
        }

        /// <summary>
        /// Writes back the recorded radius, height and center, then forgets them.
        /// </summary>
        private void RestoreClothColliders()
        {
            foreach (KeyValuePair<Collider, ColliderOriginal> kv in _clothColliders)
            {
                if (kv.Key is CapsuleCollider capsule)
                {
                    capsule.radius = kv.Value.Radius;
                    capsule.height = kv.Value.Height;
                    capsule.center = kv.Value.Center;
                }
                else if (kv.Key is SphereCollider sphere)
                {
                    sphere.radius = kv.Value.Radius;
                    sphere.center = kv.Value.Center;
                }
            }
            _clothColliders.Clear();
        }

        private void DestroyCapeRig()
        {
            // A rig used by Magica is destroyed after 2 seconds instead of immediately. The maps
            // are cleared at once either way.
            if (_capeRig != null) UnityEngine.Object.Destroy(_capeRig.gameObject, _rigUsedByMagica ? 2f : 0f);
            _capeRig = null;
            _capeRigBoneMap = null;
            _capeRigByReal.Clear();
            _realByCapeRig.Clear();
            _capeRigReal.Clear();
            _capeRigShadow.Clear();
            _capeRigHipsReal = _capeRigHipsShadow = _capeRigSpine2Real = _capeRigSpine2Shadow = null;
        }

        /// <summary>
        /// Undoes BindCape and PrepareMagicaCape: cape bones revert through the proxy or rig maps,
        /// and scale, rendering and cloth return to their stored state. Disabled components are
        /// re-enabled and collider sizes restored. Proxies and the rig are left in place.
        /// </summary>
        private void RestoreCapes()
        {
            // Shoulder cloth reattachment is forced only when Magica capes were moved onto the
            // rig.
            if (_rigMagicaCapes.Count > 0)
            {
                ForceClothReattach();
                _rigMagicaCapes.Clear();
                _rigMagicaComponents.Clear();
            }
            foreach (SkinnedMeshRenderer smr in _capes)
            {
                if (smr == null) continue;
                Transform[] bones = smr.bones;
                bool changed = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null && (_boneByCapeProxy.TryGetValue(bones[i], out Transform proxyOriginal) || _realByCapeRig.TryGetValue(bones[i], out proxyOriginal)))
                    {
                        bones[i] = proxyOriginal;
                        changed = true;
                    }
                }
                if (changed) smr.bones = bones;
                if (_capeScale.TryGetValue(smr, out Vector3 scl)) smr.transform.localScale = scl;
                if (_capeHidden.Contains(smr)) smr.forceRenderingOff = false;
                if (_capeCloth.TryGetValue(smr, out Component cloth) && cloth != null) SetComponentEnabled(cloth, true);
                // Clearing motion after the scale and bones change back keeps the cloth from
                // reacting to the jump.
                ClearClothMotion(smr.transform);
            }
            _capes.Clear();
            _capeCloth.Clear();
            _capeScale.Clear();
            _capeHidden.Clear();
            foreach (Component c in _capeDisabled)
            {
                if (c != null) SetComponentEnabled(c, true);
            }
            _capeDisabled.Clear();
            RestoreClothColliders();
        }

        // Desactiva/reactiva un componente por reflexión.
        private static bool SetComponentEnabled(Component c, bool value)
        {
            // Reflection also reaches components with a writable enabled property that are not
            // Behaviours. The result tells callers whether the change was made, so they record
            // only what was really disabled.
            PropertyInfo prop = c.GetType().GetProperty("enabled");
            if (prop == null || !prop.CanWrite) return false;
            prop.SetValue(c, value, null);
            return true;
        }
    }
}
