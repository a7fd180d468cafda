using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Desplaza los huesos del personaje a las articulaciones del modelo de la raza, para que la
    /// armadura y las capas cuelguen donde corresponde y no del esqueleto humano. Las mallas ligadas
    /// a huesos cuya orientación difiere se remapean a huesos proxy hijos del hueso del player, así
    /// el ragdoll, las colisiones y el orden de bones del player no se tocan. La conversión entre los
    /// dos esqueletos se hace a partir de la pose de reposo (bindpose) de cada malla.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed partial class LNE_RaceBonePositions : MonoBehaviour
    {
        // ---- Prefabs: deben coincidir con PrefabDef.cs (no es accesible desde aquí) ----
        internal const string EnanoPrefab = "LNE_Enano";
        internal const string FulingPrefab = "LNE_FulingRace";
        internal const string GoblinPrefab = "LNE_Goblin";
        internal const string NagaPrefab = "LNE_Naga";
        internal const string DvergrPrefab = "LNE_Dvergr";
        internal const string NaturalTrollPrefab = "LNE_Naturaltroll";
        internal const string TrollPrefab = "LNE_Troll";
        internal const string KrigenPrefab = "LNE_Krigen";
        internal const string KrigenRacePrefab = "LNE_Krigenrace";
        internal const string TrollRacePrefab = "LNE_TrollRace";
        internal const string DraconianPrefab = "LNE_Draconian";
        internal const string OrcovilPrefab = "LNE_Orcovil";
        // Valores en vivo del panel del Servidor: si llegan, sustituyen a los de cada perfil.
        internal static float SmallBodyOverride;
        internal static float TorsoArmorOverride;
        internal static float LegArmorOverride;
        internal static float FeetArmorOverride;
        internal static float SpineFlexOverride;

        private const string RightGeneral = "arma";
        private const string LeftGeneral = "escudo";
        private const string LeftBow = "arco";
        internal static float CapeScale;
        internal static bool HairPhysics;

        private const string CapePrefix = "LNE_RaceCape_";
        internal const float WeaponScaleDefault = 1.25f;

        internal static int SettingsVersion;       // sube con cada sincronía de ajustes

        internal static string ActiveRace;         // raza del jugador local

        internal static float ActiveHelmetScale;
        internal static Vector3 ActiveHelmetOffset;

        private const string ProxyPrefix = "LNE_ArmorFit_";
        private const string OrientPrefix = "LNE_RaceOrient_";

        private bool _initialized;
        private string _race;
        private bool _oldFemaleModel;
        private Transform _hips;
        private Vector3 _hipsDrop;
        private Vector3 _hipsLastSet;
        private bool _hipsSet;
        private LNE_RaceSmallBody _small;
        private RaceFitProfile _profile;
        private SkinnedMeshRenderer _playerBody;
        private bool _fitReady;
        private bool _fitApplied;
        private Vector3 _helmetOffset;
        private Vector3 _helmetForwardAxis;
        private Vector3 _helmetUpAxis;
        private Vector3 _helmetRightAxis;
        private Transform _headwearHeadBone;
        private Transform _headwearHeadProxy;
        private UFit _headwearHeadFit;
        private BoneFit _headwearBase;
        private Transform _hipsBone;
        private Transform _softHipsProxy;
        private Vector3 _capeAnchorRace;
        private VisEquipment _vis;
        private Transform _riggedHelmetRoot;
        private Vector3 _riggedHelmetOriginalScale;
        private Vector3 _riggedHelmetAppliedScale;
        private bool _riggedHelmetScaleApplied;
        private const string HairPrefix = "LNE_RaceHair_";
        private GameObject _lastHairGo;
        private GameObject _lastBeardGo;
        private const string CapeRigPrefix = "LNE_RaceCapeRig_";
        private Transform _capeRig;
        private Transform _capeRigArmature;
        private Transform _capeRigHipsReal;
        private Transform _capeRigHipsShadow;
        private Transform _capeRigSpine2Real;
        private Transform _capeRigSpine2Shadow;
        private Player _ownerPlayer;
        private Animator _ownerAnimator;
        private bool _attachParamsReady;
        private Transform _upLegL;
        private Transform _upLegR;
        private Transform _legL;
        private Transform _legR;
        private float _legRestAngle;
        private Vector3 _hipsBase;
        private Dictionary<string, Transform> _capeRigBoneMap;
        private LNE_CapeBodyColliders _capeBody;
        private bool _rigUsedByMagica;
        private float _nextScan;
        private Vector3 _hipsDropMeasured;
        private Vector3 _hipsDownLocal;
        private const string HelmetDebugTag = "[LNE CascoDebug] ";

        internal static string BoneSource(string prefab)
        {
            string source;
            return prefab != null && BoneSources.TryGetValue(prefab, out source) ? source : prefab;
        }
        internal static float SpineFlexFor(string race)
        {
            // Races without a value get 1, which means no damping.
            if (race == null || !SpineFlexRaces.TryGetValue(race, out var p)) return 1f;
            // A positive override wins over the race value, and the result is kept within 0.1 to
            // 1. An override of 1.5 gives 1, and no override with a race value of 0.6 gives 0.6.
            return Mathf.Clamp(SpineFlexOverride > 0f ? SpineFlexOverride : p, 0.1f, 1f);
        }
        private void CaptureSpineRest(Dictionary<Transform, Matrix4x4> humanRest)
        {
            _spineBones.Clear(); _spineRest.Clear();
            foreach (var kv in humanRest)
            {
                var b = kv.Key;
                if (b == null || b.parent == null || !SpineFlexBones.Contains(b.name)) continue;
                // The rest rotation is stored relative to the parent, so only bones whose parent
                // also has a rest pose are used.
                if (!humanRest.TryGetValue(b.parent, out var pw)) continue;
                var local = pw.inverse * kv.Value;
                Vector3 forward = local.GetColumn(2), up = local.GetColumn(1);
                // LookRotation needs non-zero axes, so degenerate rest matrices are skipped.
                if (forward.sqrMagnitude < 1e-12f || up.sqrMagnitude < 1e-12f) continue;
                _spineBones.Add(b); _spineRest.Add(Quaternion.LookRotation(forward, up));
            }
        }
        private void ApplySpineFlex()
        {
            float f = SpineFlexFor(_race);
            // A factor this close to 1 would leave the animation unchanged, so the loop is
            // skipped.
            if (f >= 0.999f) return;
            for (int i = 0; i < _spineBones.Count; i++)
                if (_spineBones[i] != null) _spineBones[i].localRotation = Quaternion.Slerp(_spineRest[i], _spineBones[i].localRotation, f);
        }

        internal static bool IsMageHood(string prefab) =>
            string.Equals(prefab, "HelmetMage", StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefab, "HelmetMage_Ashlands", StringComparison.OrdinalIgnoreCase);

        // Tipos fijados a mano por prefab (“casco” o “capucha”); vacía la caché por hash.
        internal static void SetHeadwearTypeOverrides(IEnumerable<KeyValuePair<string, string>> overrides)
        {
            HeadwearTypeOverrides.Clear();
            // Cached hash results were derived under the old overrides and must be derived again.
            HeadwearTypeByHash.Clear();
            foreach (var kv in overrides)
                if (!string.IsNullOrWhiteSpace(kv.Key) && (kv.Value == "casco" || kv.Value == "capucha"))
                    HeadwearTypeOverrides[kv.Key] = kv.Value;
        }

        private static bool HasHoodWord(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Splits camelCase so whole words can be matched. "HoodedCape" becomes "Hooded Cape"
            // and matches, while "Childhood" has no split and no match.
            string spaced = Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
            return Regex.IsMatch(spaced, "(^|[^\\p{L}])(hood|hooded|cowl|capucha)([^\\p{L}]|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Casco o capucha: manda el ajuste manual; si no, la capucha de mago o la palabra en el nombre.
        internal static string HeadwearTypeForPrefab(string prefab, string sharedName)
        {
            if (HeadwearTypeOverrides.TryGetValue(prefab, out var type)) return type;
            return IsMageHood(prefab) || HasHoodWord(prefab) || HasHoodWord(sharedName) ? "capucha" : "casco";
        }

        internal static string HeadwearType(int itemHash)
        {
            if (HeadwearTypeByHash.TryGetValue(itemHash, out var cached)) return cached;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            // A missing ObjectDB or unknown hash gives "casco" without caching it, so a later call
            // can try again.
            if (prefab == null) return "casco";
            string type = HeadwearTypeForPrefab(prefab.name, prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? "");
            HeadwearTypeByHash[itemHash] = type;
            return type;
        }

        // El valor en vivo manda salvo que sea NaN; si no, el de la raza o el valor por defecto.
        private static float HeadwearValue(float live, string race, Dictionary<string, float> defaults, float fallback) =>
            !float.IsNaN(live) ? live : race != null && defaults.TryGetValue(race, out var v) ? v : fallback;

        /// <summary>
        /// Hood scale and length use only the live value or 1; they have no per-race table.
        /// </summary>
        internal static HeadwearFit HeadwearFor(string race, bool hood) => hood
            ? new HeadwearFit(float.IsNaN(HoodMultiplier) ? 1f : HoodMultiplier, float.IsNaN(HoodLength) ? 1f : HoodLength,
                HeadwearValue(HoodForward, race, HoodForwardRaces, 0f), HeadwearValue(HoodUp, race, HoodUpRaces, 0f),
                HeadwearValue(HoodRight, race, HoodRightRaces, 0f))
            : new HeadwearFit(HeadwearValue(HelmetMultiplier, race, HelmetMultiplierRaces, 1f), HeadwearValue(HelmetLength, race, HelmetLengthRaces, 1f),
                HeadwearValue(HelmetForward, race, HelmetForwardRaces, 0f), HeadwearValue(HelmetUp, race, HelmetUpRaces, 0f),
                HeadwearValue(HelmetRight, race, HelmetRightRaces, 0f));
        internal static string HoodFitText(CultureInfo ci)
        {
            HeadwearFit f = HeadwearFor(ActiveRace, true);
            return f.Scale.ToString("0.###", ci) + " largo " + f.Length.ToString("0.###", ci)
                + " fwd " + f.Forward.ToString("0.###", ci) + " up " + f.Up.ToString("0.###", ci);
        }

        private bool NoHairCloth => !_oldFemaleModel && NoHairClothRaces.Contains(_race);
        private bool RaceCapes => !_oldFemaleModel && _race != null && CapeRaces.Contains(_race);

        // Llamado desde el patch: intenta colocar los huesos de la raza si el visual es una raza
        // de LNE. El componente se deja unido al visual, así que solo dura lo que la raza.
        internal static void AttachTo(GameObject raceVisual, SkinnedMeshRenderer playerBody, string racePrefab)
        {
            // The appearance source is resolved first and then its bone source. BoneSource returns
            // the prefab itself when it has no mapping.
            racePrefab = BoneSource(LNE_CreatorLineages.AppearanceSource(racePrefab));          // “como X”: X por fuera, los huesos de su source
            if (raceVisual == null || playerBody == null || !Races.Contains(racePrefab)) return;
            var existing = raceVisual.GetComponent<LNE_RaceBonePositions>();
            // An initialized component is left alone. An uninitialized one is reused below instead
            // of adding a second.
            if (existing != null && existing._initialized) return;
            // La malla con bindposes válidos y más vértices da la pose de referencia.
            SkinnedMeshRenderer raceSkin = null;
            foreach (var smr in raceVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null || smr.bones == null) continue;
                // Meshes whose bindpose count differs from their bone count cannot give rest poses
                // and are skipped.
                if (smr.sharedMesh.bindposes.Length != smr.bones.Length) continue;
                // Among valid meshes, the one with the most vertices becomes the reference.
                if (raceSkin == null || smr.sharedMesh.vertexCount > raceSkin.sharedMesh.vertexCount) raceSkin = smr;
            }
            if (raceSkin == null)
            {
                if ((LNE_RaceServerConfig.EnableDebugLogs != null) && LNE_RaceServerConfig.EnableDebugLogs.Value) Debug.LogWarning("[LNE BonePositions] " + racePrefab + ": no hay malla con bindposes válidos.");
                return;
            }
            var component = existing ?? raceVisual.AddComponent<LNE_RaceBonePositions>();
            if (!component.Initialize(raceVisual, raceSkin, playerBody, racePrefab))
                UnityEngine.Object.Destroy(component);
        }

        private bool Initialize(GameObject raceVisual, SkinnedMeshRenderer raceSkin, SkinnedMeshRenderer playerBody, string racePrefab)
        {
            _race = racePrefab;
            VisEquipment vis = playerBody.GetComponentInParent<VisEquipment>();
            // Model index 1 is the female model. For listed races the old female model turns off
            // capes, grounding, small body and hair cloth handling.
            _oldFemaleModel = vis != null && vis.GetModelIndex() == 1 && OldFemaleModelRaces.Contains(racePrefab);

            var raceRest = RestPoses(raceSkin);
            var humanRest = RestPoses(playerBody);
            SetupDefaultHandOffsets(playerBody, humanRest, racePrefab);
            CaptureSpineRest(humanRest);
            CaptureRestFromHips(raceRest, _raceRestFromHips);
            CaptureRestFromHips(humanRest, _humanRestFromHips);

            // Alineación del rig de la raza con el esqueleto del player por la cadera.
            Matrix4x4 align = Matrix4x4.identity;
            foreach (var b in raceRest.Keys)
                if (b != null && b.name == "Hips" && humanRest.TryGetValue(b, out var hs)) { align = hs * raceRest[b].inverse; break; }
            var raceWorld = new Dictionary<Transform, Matrix4x4>();
            var orientTargets = new Dictionary<Transform, Matrix4x4>();  // huesos cuya orientación de la raza difiere de la del player
            foreach (var kv in raceRest)
            {
                Matrix4x4 cw = align * kv.Value;
                if (humanRest.TryGetValue(kv.Key, out var m))
                {
                    Matrix4x4 hw = m;
                    // Keeps the player's rotation and scale but takes the race position. Whatever
                    // rotation remains in rel is the orientation difference between the two rigs.
                    hw.SetColumn(3, cw.GetColumn(3));
                    raceWorld[kv.Key] = hw;
                    Matrix4x4 rel = hw.inverse * cw;
                    // Differences of 1 degree or less are ignored, so nearly matching bones get no
                    // orientation proxy.
                    if (Quaternion.Angle(Quaternion.identity, rel.rotation) > 1f) orientTargets[kv.Key] = rel;
                }
                else
                {
                    raceWorld[kv.Key] = cw;
                }
            }
            // Solo armaduras: los huesos del player se quedan en su pose de reposo.
            bool armorOnly = ArmorOnlyRaces.Contains(racePrefab);
            if (armorOnly)
            {
                orientTargets.Clear();
                // The keys are copied first because writing into the dictionary while enumerating
                // it throws.
                foreach (var t in new List<Transform>(raceWorld.Keys)) if (humanRest.TryGetValue(t, out var m)) raceWorld[t] = m;
            }
            // Posición local de cada hueso de la raza respecto a su padre, junto a la del player.
            foreach (var kv in raceWorld)
            {
                // In armor-only mode no bone positions are recorded at all.
                if (armorOnly) break;
                var bone = kv.Key;
                var parentBone = bone.parent;
                if (parentBone == null || IgnoredBones.Contains(bone.name)) continue;
                // A bone whose parent has no race pose, such as the rig root, has no local
                // position to compare and is skipped.
                if (!raceWorld.TryGetValue(parentBone, out var parentRaceWorld)) continue;

                Vector3 racePos = (parentRaceWorld.inverse * kv.Value).GetColumn(3);
                // Sin pose de reposo del player para el hueso o su padre se usa la posición local actual.
                Vector3 humanPos = bone.localPosition;
                // The player's local rest position is used when both the bone and its parent have
                // a rest pose.
                if (humanRest.TryGetValue(bone, out var hw2) && humanRest.TryGetValue(parentBone, out var hp))
                    humanPos = (hp.inverse * hw2).GetColumn(3);
                _bones.Add(bone);
                _racePositions.Add(racePos);
                _humanPositions.Add(humanPos);
                _humanLocal[bone] = humanPos;
                _raceLocal[bone] = racePos;
            }
            // Returning false makes AttachTo destroy the component.
            if (_bones.Count == 0 && !armorOnly) return false;

            // Huesos proxy de orientación: hijos del hueso del player con la rotación relativa de la raza.
            foreach (var kv in orientTargets)
            {
                var go = new GameObject(OrientPrefix + kv.Key.name);
                go.transform.SetParent(kv.Key, false);
                // The proxy's local transform is rel, so at rest its world matrix equals the race
                // bone's aligned world matrix while it still follows the player bone.
                go.transform.localPosition = (Vector3)kv.Value.GetColumn(3);
                go.transform.localRotation = kv.Value.rotation;
                go.transform.localScale = kv.Value.lossyScale;
                _orientByBone[kv.Key] = go.transform;
            }
            // Las mallas del visual con bindposes válidos se remapean a los proxies.
            foreach (var smr in raceVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr != null && smr.sharedMesh != null && smr.bones != null && smr.sharedMesh.bindposes.Length == smr.bones.Length)
                    _raceSkins.Add(smr);
            ApplyOrientBones();

            LNE_Logger.Debug("[LNE BonePositions] versión 2026-10-11c | " + racePrefab + (armorOnly ? " | solo armaduras" : "") + (RaceCapes ? " | capa modo " + CapeMode : ""));
            LNE_Logger.Debug("[LNE BonePositions] " + racePrefab + ": " +
                (armorOnly ? "huesos del player sin cambios, solo ajuste de armaduras." : _bones.Count + " huesos movidos a las articulaciones de la raza, " + _orientByBone.Count + " con corrección de orientación."));

            if (GroundedRaces.Contains(racePrefab) && !_oldFemaleModel)
            {
                SetupHipsDrop(raceRest, humanRest, align, playerBody);
                _ownerPlayer = playerBody.GetComponentInParent<Player>();
                _ownerAnimator = playerBody.GetComponentInParent<Animator>();
                if (_hips != null)
                {
                    _upLegL = FindDeep(_hips, "LeftUpLeg"); _upLegR = FindDeep(_hips, "RightUpLeg");
                    _legL = FindDeep(_hips, "LeftLeg"); _legR = FindDeep(_hips, "RightLeg");
                    _legRestAngle = RestLegAngle(raceWorld, playerBody);
                }
            }
            if (RaceCapes) SetupCapeOffsets(raceWorld, humanRest);

            if (!_oldFemaleModel && SmallBodyRaces.TryGetValue(racePrefab, out var smallFactor))
            {
                var host = playerBody.GetComponentInParent<Player>();
                if (host != null)
                {
                    _smallFactor = smallFactor;
                    // A positive server override replaces the race factor.
                    _small = LNE_RaceSmallBody.Apply(host, SmallBodyOverride > 0f ? SmallBodyOverride : smallFactor, this);
                    _smallVersion = SettingsVersion;
                }
            }

            _playerBody = playerBody;
            _vis = playerBody.GetComponentInParent<VisEquipment>();
            if (_vis != null && RaceCapes)
            {
                ByVis[_vis] = this;
                if (CapeMode == 1) ForceClothReattach();
            }

            // Ajuste de armaduras: el modelo femenino usa su propio perfil si existe.
            bool female = _vis != null && _vis.GetModelIndex() == 1;
            // The female profile is tried first and the general one is the fallback. With neither,
            // no armor fit is prepared.
            if ((female && FemaleProfiles.TryGetValue(racePrefab, out _profile)) || Profiles.TryGetValue(racePrefab, out _profile))
            {
                // A failure here must not abort initialization. Bone positions stay applied and
                // only the armor fit is turned off.
                try { SetupArmorFit(raceWorld, humanRest, racePrefab); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[LNE ArmorFit] " + racePrefab + ": no se pudo preparar el ajuste de armaduras: " + e.Message); _fitReady = false; }
            }

            // This is set last, so a failed or partial setup never counts as initialized in
            // AttachTo.
            _initialized = true;
            return true;
        }

        /// <summary>
        /// Remapea las entradas del bone[] que estén en el mapa; solo reasigna los huesos si algo cambió.
        /// </summary>
        internal static void RemapSkinBones(SkinnedMeshRenderer smr, Dictionary<Transform, Transform> map)
        {
            if (smr == null) return;
            var bones = smr.bones;
            if (bones == null) return;
            bool changed = false;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                // Map entries whose target is null or destroyed leave the bone as it is.
                if (map.TryGetValue(bones[i], out var mapped) && mapped != null) { bones[i] = mapped; changed = true; }
            }
            // The bones getter returns a copy, so changes only take effect when the array is
            // assigned back. Skipping the assignment when nothing changed avoids a needless
            // rebind.
            if (changed) smr.bones = bones;
        }

        /// <summary>Liga las mallas de una armadura nativa (fuera de pelo y barba) a los huesos de orientación de la raza.</summary>
        internal void BindNativeArmor(GameObject item)
        {
            if (item == null || !LNE_OrcNativeArmorPolicy.AppliesToRace(_race)) return;
            // Drops renderers that Unity has already destroyed.
            _nativeArmorSkins.RemoveWhere(smr => smr == null);
            foreach (var smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!IsInsideHairOrBeard(smr.transform, item.transform)) BindNativeSkin(smr);
        }

        private void BindNativeSkin(SkinnedMeshRenderer smr)
        {
            if (!LNE_OrcNativeArmorPolicy.FollowNativeOrcOrientation || smr == null)
                return;
            // Entries already pointing at armor-fit proxies are first sent back to player bones,
            // so the orientation remap below can find them.
            RemapSkinBones(smr, _boneByProxy);
            _rebound.Remove(smr);
            _nativeArmorSkins.Add(smr);
            RemapSkinBones(smr, _orientByBone);
        }

        internal Dictionary<string, Transform> NativeArmorBoneMap(Dictionary<string, Transform> original)
        {
            var map = new Dictionary<string, Transform>(original);
            foreach (var kv in original)
                if (kv.Value != null && _orientByBone.TryGetValue(kv.Value, out var oriented) && oriented != null)
                    map[kv.Key] = oriented;
            return map;
        }

        private void ApplyOrientBones()
        {
            if (_orientByBone.Count == 0) return;
            foreach (var smr in _raceSkins) RemapSkinBones(smr, _orientByBone);
            _nativeArmorSkins.RemoveWhere(smr => smr == null);
            foreach (var smr in _nativeArmorSkins) RemapSkinBones(smr, _orientByBone);
        }

        private void RestoreOrientBones()
        {
            var back = new Dictionary<Transform, Transform>();
            foreach (var kv in _orientByBone) if (kv.Value != null) back[kv.Value] = kv.Key;
            // Skins are pointed back to the player bones before the proxies are destroyed, so no
            // renderer keeps a reference to a destroyed transform.
            foreach (var smr in _raceSkins) RemapSkinBones(smr, back);
            foreach (var smr in _nativeArmorSkins) RemapSkinBones(smr, back);
            _nativeArmorSkins.Clear();
            foreach (var proxy in _orientByBone.Values) if (proxy != null) UnityEngine.Object.Destroy(proxy.gameObject);
            _orientByBone.Clear();
        }

        internal static float HipsExtraFor(string race) =>
            !float.IsNaN(HipsExtraOverride) ? HipsExtraOverride : race != null && HipsExtraDrop.TryGetValue(race, out var v) ? v : 0f;

        /// <summary>
        /// Calcula cuánto hay que bajar (o subir) la cadera para que los pies de la raza, alineados
        /// por la cadera, queden a la altura de los del player, más el extra configurado por raza.
        /// </summary>
        private void SetupHipsDrop(Dictionary<Transform, Matrix4x4> raceRest, Dictionary<Transform, Matrix4x4> humanRest, Matrix4x4 align, SkinnedMeshRenderer playerBody)
        {
            Transform raceHips = null, raceLtoe = null, raceRtoe = null;
            foreach (var b in raceRest.Keys)
            {
                if (b == null) continue;
                if (b.name == "Hips") raceHips = b;
                else if (b.name == "LeftToeBase") raceLtoe = b;
                else if (b.name == "RightToeBase") raceRtoe = b;
            }
            if (raceHips == null || raceHips.parent == null || raceLtoe == null || raceRtoe == null || playerBody == null) return;
            if (!humanRest.TryGetValue(raceLtoe, out var humanL) || !humanRest.TryGetValue(raceRtoe, out var humanR)) return;

            Vector3 humanFeet = ((Vector3)humanL.GetColumn(3) + (Vector3)humanR.GetColumn(3)) * 0.5f;
            Vector3 raceFeet = ((Vector3)(align * raceRest[raceLtoe]).GetColumn(3) + (Vector3)(align * raceRest[raceRtoe]).GetColumn(3)) * 0.5f;
            // The world up direction expressed in the body's local space, so the drop is measured
            // along the body's own axis.
            Vector3 up = playerBody.transform.InverseTransformDirection(Vector3.up).normalized;
            // Drop is how far the race feet sit above the player feet along the body's up axis.
            // Race feet 0.1 above give drop 0.1, and the hips then move 0.1 down.
            float drop = Vector3.Dot(raceFeet - humanFeet, up);
            // TransformVector applies the body's scale, so the drop is in world units of the
            // player.
            Vector3 hipsDrop = playerBody.transform.TransformVector(-up * drop);     // en world del player
            Vector3 downDir = playerBody.transform.TransformDirection(-up).normalized;
            // The measured drop is stored without the extra, because ApplyHipsDrop adds the extra
            // itself each frame.
            _hipsDropMeasured = raceHips.parent.InverseTransformVector(hipsDrop);
            // La dirección "cuerpo abajo" en el espacio del padre de la cadera.
            _hipsDownLocal = raceHips.parent.InverseTransformVector(downDir);
            hipsDrop += downDir * HipsExtraFor(_race);
            // Recomputed only for the log. A positive value means the hips are lowered and a
            // negative one means they are raised.
            drop = Vector3.Dot(hipsDrop, downDir);
            _hipsDrop = raceHips.parent.InverseTransformVector(hipsDrop);
            _hips = raceHips;
            // The next ApplyHipsDrop must capture a fresh base before it writes anything.
            _hipsSet = false;
            LNE_Logger.Debug("[LNE BonePositions] " + _race + (drop > 0f ? ": cadera bajada " : ": cadera subida ") + hipsDrop.magnitude.ToString("0.000", CultureInfo.InvariantCulture) + " m para que los pies toquen el suelo.");
        }

        private void ApplyHipsDrop()
        {
            if (_hips == null) return;
            Vector3 local = _hips.localPosition;
            // The base is re-read only when the hips moved since our last write, meaning the
            // animator or other code set them this frame. Otherwise the stored base is kept, so
            // the drop is not added again on top of itself every frame.
            if (!_hipsSet || (local - _hipsLastSet).sqrMagnitude > 1e-12f) _hipsBase = local; // no pisar otra lógica
            // Crossfade: el ajuste se desvanece al sentarse y vuelve al levantarse.
            _hipsBlend = Mathf.MoveTowards(_hipsBlend, IsSeated() ? 0f : 1f, Time.deltaTime * 5f);
            // The drop is rebuilt each frame from the measured part and the per-race extra, so a
            // changed extra takes effect live.
            _hipsDrop = _hipsDropMeasured + _hipsDownLocal * HipsExtraFor(_race);
            // Partial blends move the hips part of the way. With base (0, 1, 0), drop (0, -0.1, 0)
            // and blend 0.5, the hips end at (0, 0.95, 0).
            _hipsLastSet = _hipsBase + _hipsDrop * _hipsBlend;
            _hips.localPosition = _hipsLastSet;
            _hipsSet = true;
        }

        // Sentado: en cama, enganchado o sentado, o con un parámetro booleano de asiento del animator
        // activo y los muslos levantados respecto a la pose de reposo.
        private bool IsSeated()
        {
            // Being in bed counts as seated without checking the legs.
            if (_ownerPlayer != null && _ownerPlayer.InBed()) return true;
            bool attached = _ownerPlayer != null && (_ownerPlayer.IsAttached() || _ownerPlayer.IsSitting());
            if (!attached && _ownerAnimator != null && _ownerAnimator.isInitialized)
            {
                if (!_attachParamsReady)
                {
                    // The flag is set before the scan, so the parameters are read only once even
                    // when none match.
                    _attachParamsReady = true;
                    foreach (var p in _ownerAnimator.parameters)
                        // Cualquier booleano cuyo nombre apunte a enganche o asiento.
                        if (p.type == AnimatorControllerParameterType.Bool && (p.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase) || p.name.StartsWith("sit", StringComparison.OrdinalIgnoreCase) || p.name.IndexOf("_sit", StringComparison.OrdinalIgnoreCase) >= 0)) _attachParams.Add(p.nameHash);
                }
                for (int i = 0; i < _attachParams.Count; i++) if (_ownerAnimator.GetBool(_attachParams[i])) { attached = true; break; }
            }
            if (!attached) return false;
            // Without all four leg bones the angle cannot be measured, so being attached alone
            // counts as seated.
            if (_upLegL == null || _upLegR == null || _legL == null || _legR == null) return true; // sin huesos de pierna: basta con estar enganchado
            // Ángulo de los muslos respecto al "abajo" del player.
            Vector3 down = _ownerPlayer != null ? -_ownerPlayer.transform.up : Vector3.down;
            // Average angle between each thigh and the player's down direction.
            float legsAngle = (Vector3.Angle(_legL.position - _upLegL.position, down) + Vector3.Angle(_legR.position - _upLegR.position, down)) * 0.5f;
            // Seated means the thighs are raised more than 35 degrees above their rest angle. With
            // a rest of 5 degrees and thighs at 60 degrees, the difference is 55 and counts as
            // seated.
            return legsAngle - _legRestAngle > 35f;
        }
    }
}
