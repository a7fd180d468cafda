/*
 * A dying player's race and appearance are recorded through Harmony prefixes on Character.OnDeath
 * and Player.OnDeath into a short-lived pending list that also holds the death position. A postfix
 * on Ragdoll.Awake claims an unexpired pending entry within the match radius, adds an
 * LNE_RaceRagdollVisual component, and, when this client owns the ragdoll's ZDO, publishes the
 * captured values there. Clients that do not own the ragdoll and have no match read those ZDO
 * values instead. The component retries attaching for a few seconds, clones the race's attach_skin
 * mesh beside the ragdoll skin, hides the other ragdoll renderers and reapplies body materials on
 * a short schedule. LNE_RaceRagdollPoseProxy then copies physics bone rotations onto the cloned
 * armature in every LateUpdate.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Binds a regular Valheim ragdoll to a cosmetic racial body without turning its physics into a full player replica.
    /// This system is intentionally independent of racial mount logic and does not use Character.SetVisibility for the ragdoll.
    /// </summary>
    internal static class LNE_RaceRagdollVisualSystem
    {
        private const bool EnableRaceRagdollVisuals = true;

        /// <summary>
        /// Serves as the key into Player.m_customData and, once hashed, as the ZDO key read by
        /// GetCurrentRacePrefab.
        /// </summary>
        private const string CurrentRacePrefabKey = "LNE_CurrentRacePrefab";

        // Critical with server-authoritative death processing. The server can finish the death tick before the local ragdoll instance exists.
        private const float PendingDeathLifetime = 5.0f;

        /// <summary>
        /// A ragdoll matches a captured death when the two positions are at most this far apart.
        /// For example, a death at (10,0,0) and a ragdoll at (12,0,1) are about 2.24 apart, so they
        /// match.
        /// </summary>
        private const float RagdollMatchDistance = 4.0f;

        /// <summary>
        /// These hashed keys are written by the owning client in the Ragdoll.Awake postfix and read
        /// by LNE_RaceRagdollVisual.ReadNetworkRace, so the writer and the reader must use the same
        /// strings.
        /// </summary>
        internal static readonly int ZdoRagdollRace = "LNE_RagdollRace".GetStableHashCode();
        internal static readonly int ZdoRagdollFemale = "LNE_RagdollFemale".GetStableHashCode();
        internal static readonly int ZdoRagdollScale = "LNE_RagdollScale".GetStableHashCode();
        internal static readonly int ZdoRagdollLook = "LNE_RagdollLook".GetStableHashCode();
        internal static readonly int ZdoRagdollTauren = "LNE_RagdollTaurenAccessories".GetStableHashCode();
        /// <summary>
        /// Shared by every player death seen on this client. CapturePlayerDeath only adds entries.
        /// An entry is removed only when TakePendingDeath matches it or finds it expired during a
        /// scan.
        /// </summary>
        private static readonly List<PendingDeath> PendingDeaths = new List<PendingDeath>();

        /// <summary>
        /// Friend accessor for LNE_RaceRagdollVisual: delegates to the sub-part implementation.
        /// </summary>
        internal static void HideNonRaceRenderers(Ragdoll ragdoll, GameObject raceVisual) =>
            LNE_RaceRagdollVisualSystemHide.HideNonRaceRenderersImpl(ragdoll, raceVisual);

        /// <summary>
        /// Snapshot of the dying player's appearance, taken before the ragdoll object exists and
        /// held until a nearby ragdoll claims it or the entry expires.
        /// </summary>
        private sealed class PendingDeath
        {
            internal string RacePrefab;
            internal bool IsFemale;
            internal float Scale;
            internal int Look;
            internal int TaurenAccessories;
            internal Vector3 Position;
            internal float ExpiresAt;
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class RagdollVisualStartupTracePatch
        {
            /// <summary>
            /// Only logs that the patch assembly loaded once the start scene awakes; the postfix
            /// has no other effect.
            /// </summary>
            private static void Postfix()
            {
                Debug.LogWarning("[LNE Ragdoll TRACE] Race ragdoll visual system loaded.");
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterOnDeathCaptureRacePatch
        {
            /// <summary>
            /// Both death prefixes route to CapturePlayerDeath. Its position-and-race duplicate
            /// check keeps a single death from being queued twice when both patches fire.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                // Non-player characters such as creatures are ignored, so their ragdolls are never
                // matched here.
                if (!(__instance is Player player))
                {
                    return;
                }

                CapturePlayerDeath(player, "Character.OnDeath");
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerOnDeathCaptureRacePatch
        {
            private static void Prefix(Player __instance)
            {
                CapturePlayerDeath(__instance, "Player.OnDeath");
            }
        }

        /// <summary>
        /// Ragdolls often copy visibility/layer state from the dying Player during OnDeath().
        /// We queue the race before that happens, then bind the new ragdoll in Awake().
        /// Postfix on Ragdoll.Awake attaches the cosmetic body.
        /// </summary>
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        private static class RagdollAwakeAttachRaceVisualPatch
        {
            private static void Postfix(Ragdoll __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                // Claiming the entry removes it from the list, so a second ragdoll at the same
                // spot cannot reuse it.
                PendingDeath pending = TakePendingDeath(__instance.transform.position);
                if (pending == null)
                {
                    // Fallback for clients that did not see the death. A valid, non-owned network
                    // view means the owner publishes the race, so the component reads it from the
                    // ZDO instead.
                    ZNetView network = __instance.GetComponent<ZNetView>();
                    if (network != null && network.IsValid() && !network.IsOwner())
                    {
                        __instance.gameObject.AddComponent<LNE_RaceRagdollVisual>().InitializeFromNetwork(network);
                    }
                    else if (PendingDeaths.Count > 0)
                    {
                        // The owner, or an object without a network view, that found no match gets
                        // no race visual. The log only fires when entries were waiting but none
                        // was close enough or still unexpired.
                        Debug.LogWarning("[LNE Ragdoll TRACE] Ragdoll did not match pending race death | pos=" + __instance.transform.position.ToString("F2") + " | pending=" + PendingDeaths.Count);
                    }

                    return;
                }

                Debug.LogWarning("[LNE Ragdoll TRACE] Matched ragdoll to " + pending.RacePrefab + ".");

                LNE_RaceRagdollVisual component = __instance.gameObject.AddComponent<LNE_RaceRagdollVisual>();
                // Local path: the race values are passed in directly, so ReadNetworkRace later
                // returns true without touching the ZDO.
                component.Initialize(pending.RacePrefab, pending.IsFemale, pending.Scale, pending.Look, pending.TaurenAccessories);
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner may write the ZDO. Other clients pick these fields up through
                // InitializeFromNetwork on their own ragdoll instance.
                ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                if (zdo != null)
                {
                    zdo.Set(ZdoRagdollRace, pending.RacePrefab);
                    zdo.Set(ZdoRagdollFemale, pending.IsFemale);
                    zdo.Set(ZdoRagdollScale, pending.Scale);
                    zdo.Set(ZdoRagdollLook, pending.Look, false);
                    zdo.Set(ZdoRagdollTauren, pending.TaurenAccessories, false);
                }
            }
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries that have not been
        /// visited yet. It returns the most recently added entry within range. Expired entries are
        /// pruned only if the scan reaches them before a match. With [A expired, B near], B at the
        /// end is returned first and A stays in the list until a later scan.
        /// </summary>
        private static PendingDeath TakePendingDeath(Vector3 ragdollPosition)
        {
            for (int i = PendingDeaths.Count - 1; i >= 0; i--)
            {
                PendingDeath pending = PendingDeaths[i];
                // Time.time is past ExpiresAt, which was set to the capture time plus
                // PendingDeathLifetime.
                if (pending.ExpiresAt < Time.time)
                {
                    PendingDeaths.RemoveAt(i);
                    continue;
                }

                if (Vector3.Distance(pending.Position, ragdollPosition) <= RagdollMatchDistance)
                {
                    PendingDeaths.RemoveAt(i);
                    return pending;
                }
            }

            return null;
        }

        /// <summary>
        /// Queues one pending entry per death for players that have a race. The source string is
        /// used only for logging.
        /// </summary>
        private static void CapturePlayerDeath(Player player, string source)
        {
            if (player == null)
            {
                return;
            }

            string racePrefab = GetCurrentRacePrefab(player);
            Debug.LogWarning("[LNE Ragdoll TRACE] " + source + " detected | race='" + racePrefab + "' | pos=" + player.transform.position.ToString("F2"));

            // Players without a race prefab produce no entry, so their ragdoll keeps the vanilla
            // look.
            if (string.IsNullOrWhiteSpace(racePrefab))
            {
                return;
            }

            // Skips the entry when the same race was already queued within 0.1 units. This is what
            // absorbs the Character.OnDeath and Player.OnDeath prefixes firing for the same death.
            foreach (PendingDeath existing in PendingDeaths)
            {
                if (existing.RacePrefab == racePrefab && Vector3.Distance(existing.Position, player.transform.position) < 0.1f)
                {
                    return;
                }
            }

            // Any model index other than 0 is treated as female. A missing VisEquipment counts as
            // male.
            bool isFemale = player.m_visEquipment != null && player.m_visEquipment.GetModelIndex() != 0;
            // Only the x component of localScale is kept and later applied uniformly. Tauren,
            // HighElf and Krigen races take their look from ReadAndPublish; other races use
            // Stored. Accessories are read only for male Tauren and are 0 otherwise.
            PendingDeaths.Add(new PendingDeath
            {
                RacePrefab = racePrefab,
                IsFemale = isFemale,
                Scale = player.transform.localScale.x,
                Look = racePrefab == "LNE_Tauren" || LNE_RaceBodyAppearance.HighElf(racePrefab) || LNE_RaceBodyAppearance.Krigen(racePrefab) ? LNE_RaceBodyAppearance.ReadAndPublish(player, racePrefab, isFemale) : LNE_RaceBodyAppearance.Stored(player, racePrefab, isFemale),
                TaurenAccessories = racePrefab == "LNE_Tauren" && !isFemale ? LNE_TaurenAppearance.ReadAndPublish(player) : 0,
                Position = player.transform.position,
                ExpiresAt = Time.time + PendingDeathLifetime
            });

            Debug.LogWarning("[LNE Ragdoll] Captured race " + racePrefab + " for player death.");
        }

        /// <summary>
        /// Reads custom data first and falls back to the player's ZDO string under the hashed key.
        /// It returns an empty string when neither source has a non-blank value.
        /// </summary>
        private static string GetCurrentRacePrefab(Player player)
        {
            if (player == null)
            {
                return string.Empty;
            }

            if (player.m_customData != null && player.m_customData.TryGetValue(CurrentRacePrefabKey, out string racePrefab) && !string.IsNullOrWhiteSpace(racePrefab))
            {
                return racePrefab;
            }

            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    return zdo.GetString(CurrentRacePrefabKey.GetStableHashCode(), string.Empty);
                }
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Lives on the ragdoll object and swaps its vanilla mesh for the cloned race body. It keeps
    /// retrying until the attachment succeeds or the retry window closes, and it owns the materials
    /// it generates.
    /// </summary>
    internal sealed class LNE_RaceRagdollVisual : MonoBehaviour
    {
        private string _racePrefab;
        private bool _isFemale;
        private bool _attached;
        /// <summary>
        /// Attach attempts stop after this time: 2 seconds after Initialize, or 3 seconds after
        /// InitializeFromNetwork.
        /// </summary>
        private float _retryUntil;
        private float _nextRetry;
        private ZNetView _networkView;
        /// <summary>
        /// For 3 seconds after attaching, Update hides the non-race renderers again every 0.2
        /// seconds, using _nextHide as the throttle.
        /// </summary>
        private float _hideUntil;
        private float _nextHide;
        private int _taurenAccessories;
        private GameObject _raceVisual;
        private float _scale = 1f;
        private int _look;
        private float _attachedAt;
        /// <summary>
        /// Index of the next entry in LookPassTimes, so each scheduled pass runs once.
        /// </summary>
        private int _lookPasses;
        /// <summary>
        /// The first material seen on each race renderer. Later passes copy textures from it, not
        /// from a material this component generated.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Material> _sourceMaterials = new Dictionary<SkinnedMeshRenderer, Material>();
        /// <summary>
        /// Materials created by ApplyLivingLook. Each one is destroyed when a later pass replaces
        /// it, and all of them are destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Material> _ownMaterials = new Dictionary<SkinnedMeshRenderer, Material>();
        /// <summary>
        /// Only race renderers whose GameObject name is exactly one of these strings get the
        /// living-body material. HashSet uses its default ordinal comparer, so the match is
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> LivingLookRenderers = new HashSet<string> { "body", "bodyfem", "male", "bodyfem.004", "body.001", "Body", "bodyfem.001", "EnanoMen.002", "Fenring_001.001", "Fenring_001.002", "Cuerpotrollfemeninop", "caraelfoosc", "Caraorco", "orejas", "Head", "head", "Trollhands", "Caratroll", "Cuernos", "Aro" };
        /// <summary>
        /// Seconds after attaching. Along with the immediate call in TryAttach, ApplyLivingLook
        /// runs three times: at 0, at 0.15 and at 1 second.
        /// </summary>
        private static readonly float[] LookPassTimes = { 0.15f, 1f };

        internal void Initialize(string racePrefab, bool isFemale, float scale, int look, int taurenAccessories = 0)
        {
            _racePrefab = racePrefab;
            _isFemale = isFemale;
            _scale = scale;
            _look = look;
            // Normalize is applied here and in ReadNetworkRace, so both paths hold accessory
            // values in the same form.
            _taurenAccessories = LNE_TaurenAppearance.Normalize(taurenAccessories);
            _retryUntil = Time.time + 2.0f;
        }

        /// <summary>
        /// The race is not known yet. ReadNetworkRace pulls it from the ZDO on each attempt until
        /// it appears or 3 seconds pass.
        /// </summary>
        internal void InitializeFromNetwork(ZNetView view)
        {
            _networkView = view;
            _retryUntil = Time.time + 3.0f;
        }

        private void Start()
        {
            // The first attempt runs at once. Update retries only while _retryUntil has not
            // passed.
            TryAttach();
        }

        private void Update()
        {
            if (_attached)
            {
                // At most one look pass runs per frame. When a frame is late, the remaining passes
                // run on the following frames.
                if (_lookPasses < LookPassTimes.Length && Time.time >= _attachedAt + LookPassTimes[_lookPasses])
                {
                    _lookPasses++;
                    ApplyLivingLook();
                }

                if (Time.time < _hideUntil && Time.time >= _nextHide)
                {
                    _nextHide = Time.time + 0.2f;
                    // The race visual is passed each time so the clone's own renderers stay
                    // enabled.
                    LNE_RaceRagdollVisualSystem.HideNonRaceRenderers(GetComponent<Ragdoll>(), _raceVisual);
                }

                return;
            }

            // Once the window closes, the ragdoll quietly keeps whatever it shows. Retries run
            // every 0.1 seconds, so a 2-second window gives about 20 attempts.
            if (Time.time > _retryUntil)
            {
                return;
            }

            if (Time.time < _nextRetry)
            {
                return;
            }

            _nextRetry = Time.time + 0.1f;
            TryAttach();
        }

        /// <summary>
        /// Picks the clone renderer with the most vertices, among those that have a mesh, a root
        /// bone and at least one bone. It returns null when none qualifies.
        /// </summary>
        private static SkinnedMeshRenderer FindRaceBodySkin(GameObject raceVisual)
        {
            SkinnedMeshRenderer result = null;
            foreach (SkinnedMeshRenderer candidate in raceVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (candidate == null || candidate.sharedMesh == null || candidate.rootBone == null || candidate.bones == null || candidate.bones.Length == 0)
                {
                    continue;
                }

                if (result == null || candidate.sharedMesh.vertexCount > result.sharedMesh.vertexCount)
                {
                    result = candidate;
                }
            }
            return result;
        }

        /// <summary>
        /// Set after a successful pose mapping to the clone's highest-vertex skinned renderer, and
        /// left null while nothing is attached.
        /// </summary>
        internal SkinnedMeshRenderer RaceBodySkin { get; private set; }

        /// <summary>
        /// For each listed race renderer, this builds a copy of the ragdoll's vanilla body
        /// material. The copy carries over the race material's main, bump and emission textures and
        /// its emission colour. It then forces a white tint and resets the chest and leg overlay
        /// slots to VisEquipment's empty textures or null.
        /// </summary>
        private void ApplyLivingLook()
        {
            VisEquipment visuals = GetComponent<VisEquipment>();
            Material source = visuals != null && visuals.m_bodyModel != null ? visuals.m_bodyModel.sharedMaterial : null;
            // Needs both a VisEquipment body material and an attached clone. Otherwise the pass is
            // consumed and nothing changes.
            if (source == null || _raceVisual == null)
            {
                return;
            }

            foreach (SkinnedMeshRenderer renderer in _raceVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || !LivingLookRenderers.Contains(renderer.name))
                {
                    continue;
                }

                // The original is captured once per renderer. Without this, a later pass would
                // read back the generated material as its own source.
                if (!_sourceMaterials.TryGetValue(renderer, out Material original))
                {
                    _sourceMaterials[renderer] = original = renderer.sharedMaterial;
                }

                Material material = new Material(source);
                if (original != null)
                {
                    foreach (string property in new[] { "_MainTex", "_BumpMap", "_EmissionMap" })
                    {
                        if (original.HasProperty(property) && material.HasProperty(property) && original.GetTexture(property) != null)
                        {
                            material.SetTexture(property, original.GetTexture(property));
                        }
                    }
                    if (original.HasProperty("_EmissionColor") && material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", original.GetColor("_EmissionColor"));
                    }
                }

                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", Color.white);
                }
                if (material.HasProperty("_ChestTex"))
                {
                    // visuals is non-null at this point, because source could only be non-null
                    // when visuals was.
                    material.SetTexture("_ChestTex", visuals.m_emptyBodyTexture);
                }
                if (material.HasProperty("_ChestBumpMap"))
                {
                    material.SetTexture("_ChestBumpMap", visuals.m_emptyBodyBumpTexture);
                }
                if (material.HasProperty("_ChestMetal"))
                {
                    material.SetTexture("_ChestMetal", null);
                }
                if (material.HasProperty("_LegsTex"))
                {
                    material.SetTexture("_LegsTex", visuals.m_emptyLegsTexture);
                }
                if (material.HasProperty("_LegsBumpMap"))
                {
                    material.SetTexture("_LegsBumpMap", null);
                }
                if (material.HasProperty("_LegsMetal"))
                {
                    material.SetTexture("_LegsMetal", null);
                }

                // Destroying the material from the previous pass keeps each pass from leaving one
                // material behind per renderer.
                if (_ownMaterials.TryGetValue(renderer, out Material previous) && previous != null)
                {
                    Destroy(previous);
                }

                _ownMaterials[renderer] = material;
                renderer.sharedMaterial = material;
            }
        }

        private void OnDestroy()
        {
            // Only the materials this component generated are destroyed. The race's original
            // shared materials are left alone.
            foreach (Material material in _ownMaterials.Values)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            _ownMaterials.Clear();
        }

        /// <summary>
        /// Returns true at once when the race was set by Initialize. Otherwise it fills every field
        /// from the ZDO, or returns false so that TryAttach waits for a later retry.
        /// </summary>
        private bool ReadNetworkRace()
        {
            if (!string.IsNullOrWhiteSpace(_racePrefab))
            {
                return true;
            }

            ZDO zdo = _networkView != null && _networkView.IsValid() ? _networkView.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }

            string racePrefab = zdo.GetString(LNE_RaceRagdollVisualSystem.ZdoRagdollRace, string.Empty);
            if (string.IsNullOrWhiteSpace(racePrefab))
            {
                return false;
            }

            _racePrefab = racePrefab;
            _isFemale = zdo.GetBool(LNE_RaceRagdollVisualSystem.ZdoRagdollFemale);
            // The scale falls back to 1 when the ZDO has no value. TryAttach ignores any value of
            // 0.05 or below.
            _scale = zdo.GetFloat(LNE_RaceRagdollVisualSystem.ZdoRagdollScale, 1f);
            _look = zdo.GetInt(LNE_RaceRagdollVisualSystem.ZdoRagdollLook, 0);
            _taurenAccessories = LNE_TaurenAppearance.Normalize(zdo.GetInt(LNE_RaceRagdollVisualSystem.ZdoRagdollTauren, 0));
            return true;
        }

        private void TryAttach()
        {
            // ObjectDB is required for the prefab lookup below. Every early return leaves
            // _attached false, so Update tries again.
            if (_attached || ObjectDB.instance == null || !ReadNetworkRace())
            {
                return;
            }

            Ragdoll ragdoll = GetComponent<Ragdoll>();
            SkinnedMeshRenderer ragdollSkin = FindRagdollSkin(ragdoll);
            if (ragdollSkin == null || ragdollSkin.bones == null || ragdollSkin.bones.Length == 0)
            {
                return;
            }

            // The model source for the race is looked up as an item prefab by hashed name. The
            // mesh comes from its attach_female or attach_male child and, under that, attach_skin.
            GameObject racePrefabInstance = ObjectDB.instance.GetItemPrefab((LNE_CreatorLineages.ModelSource(_racePrefab)).GetStableHashCode());
            Transform attachObj = racePrefabInstance != null ? racePrefabInstance.transform.Find(_isFemale ? "attach_female" : "attach_male") : null;
            Transform source = attachObj != null ? attachObj.Find("attach_skin") : null;
            // A missing attach_skin is logged on every retry until the window closes.
            if (source == null)
            {
                Debug.LogWarning("[LNE] Ragdoll racial: no attach_skin for " + _racePrefab);
                return;
            }

            // The clone is placed beside the ragdoll skin under the same parent, at the skin's
            // position and rotation. HideNonRaceRenderersImpl relies on the clone's transform to
            // tell the race renderers apart from the ones it disables.
            GameObject clone = Instantiate(source.gameObject, ragdollSkin.transform.position, ragdollSkin.transform.rotation, ragdollSkin.transform.parent);
            clone.name = "LNE_RaceRagdoll_" + _racePrefab;
            clone.SetActive(true);

            // The whole ragdoll root is resized to the captured scale. For example, 1.1 against a
            // current 1.0 resizes the root, while a scale of 0 is ignored.
            if (_scale > 0.05f && Mathf.Abs(_scale - transform.localScale.x) > 0.001f)
            {
                transform.localScale = Vector3.one * _scale;
            }

            LNE_RaceRagdollPoseProxy poseProxy = clone.AddComponent<LNE_RaceRagdollPoseProxy>();
            SkinnedMeshRenderer[] cloneRenderers = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // When any race bone has no same-named ragdoll bone, the clone is destroyed and
            // _attached stays false, so later retries repeat the whole attach.
            if (!poseProxy.Initialize(cloneRenderers, ragdollSkin))
            {
                Debug.LogWarning("[LNE Ragdoll] Could not map race armature for " + _racePrefab + ".");
                Destroy(clone);
                return;
            }

            RaceBodySkin = FindRaceBodySkin(clone);
            DisableOriginalRagdollRenderers(ragdoll, clone);
            _raceVisual = clone;
            GestorVisualDeCejasMultiples.RebindRagdollEyebrows(GetComponent<VisEquipment>());
            // Re-hiding for 3 seconds switches off again any ragdoll renderer that is enabled
            // during that window.
            _hideUntil = Time.time + 3.0f;
            _attachedAt = Time.time;
            _attached = true;
            // Order of steps: the living look runs first, then the race body appearance when a
            // look value is set or the race is Krigen, then the Tauren accessories.
            ApplyLivingLook();
            if (_look != 0 || LNE_RaceBodyAppearance.Krigen(_racePrefab))
            {
                LNE_RaceBodyAppearance.Apply(clone, _racePrefab, _isFemale ? 1 : 0, _look);
            }

            if (_racePrefab == "LNE_Tauren")
            {
                LNE_TaurenAppearance.Apply(clone, _taurenAccessories, _isFemale ? 1 : 0);
            }
            Debug.LogWarning("[LNE Ragdoll] Attached " + _racePrefab + " to ragdoll. Race renderers=" + clone.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length + " | ragdoll bones=" + ragdollSkin.bones.Length);
        }

        /// <summary>
        /// Prefers m_mainModel when it is a skinned renderer with bones. Otherwise it takes the
        /// first skinned child that has bones, inactive children included.
        /// </summary>
        private static SkinnedMeshRenderer FindRagdollSkin(Ragdoll ragdoll)
        {
            if (ragdoll == null)
            {
                return null;
            }

            if (ragdoll.m_mainModel is SkinnedMeshRenderer main && main.bones != null && main.bones.Length > 0)
            {
                return main;
            }

            foreach (SkinnedMeshRenderer renderer in ragdoll.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer != null && renderer.bones != null && renderer.bones.Length > 0)
                {
                    return renderer;
                }
            }

            return null;
        }

        private static void DisableOriginalRagdollRenderers(Ragdoll ragdoll, GameObject raceVisual) =>
            LNE_RaceRagdollVisualSystem.HideNonRaceRenderers(ragdoll, raceVisual);
    }

    /// <summary>
    /// Friend helper for LNE_RaceRagdollVisual: hides every ragdoll renderer that is not part of the race visual
    /// or an eyebrow binding.
    /// </summary>
    internal static class LNE_RaceRagdollVisualSystemHide
    {
        /// <summary>
        /// Disables, without destroying, every renderer under the ragdoll except those inside the
        /// race visual or under an LNE_EyebrowBoneBinding. It does nothing until both arguments
        /// exist.
        /// </summary>
        internal static void HideNonRaceRenderersImpl(Ragdoll ragdoll, GameObject raceVisual)
        {
            if (ragdoll == null || raceVisual == null)
            {
                return;
            }

            foreach (Renderer renderer in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer.transform.IsChildOf(raceVisual.transform))
                {
                    continue;
                }

                if (renderer.GetComponentInParent<LNE_EyebrowBoneBinding>() != null)
                {
                    continue;
                }

                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Rest-pose mapping alone does not follow the ragdoll: the original armature's runtime bones move,
    /// while the detached race mesh would keep its standing pose. Copy the original physics bone
    /// orientations and root offsets every frame.
    /// </summary>
    internal sealed class LNE_RaceRagdollPoseProxy : MonoBehaviour
    {
        /// <summary>
        /// Bone pairs sorted by depth in the hierarchy, so that parents are posed before their
        /// children.
        /// </summary>
        private readonly List<BoneLink> _links = new List<BoneLink>();

        /// <summary>
        /// RotationOffset and RootOffset are expressed in the physics bone's bind frame, so
        /// multiplying by the bone's live rotation reproduces the bind-time relation between the
        /// two bones.
        /// </summary>
        private sealed class BoneLink
        {
            internal Transform Visual;
            internal Transform Physics;
            internal Quaternion RotationOffset;
            internal int Depth;
            internal bool Root;
            internal Vector3 RootOffset;
        }

        /// <summary>
        /// Pairs every race bone with the ragdoll bone of the same name and records their bind-pose
        /// offsets. It returns false when a bind-pose count differs from a bone count, when any
        /// race bone has no partner, or when no links result.
        /// </summary>
        internal bool Initialize(SkinnedMeshRenderer[] raceRenderers, SkinnedMeshRenderer ragdoll)
        {
            if (raceRenderers == null || ragdoll == null || ragdoll.sharedMesh == null)
            {
                return false;
            }

            Transform[] physicsBones = ragdoll.bones;
            Matrix4x4[] physicsBindPoses = ragdoll.sharedMesh.bindposes;
            if (physicsBones == null || physicsBindPoses.Length != physicsBones.Length)
            {
                return false;
            }

            Dictionary<string, int> physicsByName = new Dictionary<string, int>();
            for (int i = 0; i < physicsBones.Length; i++)
            {
                // When bone names repeat, the first index wins.
                if (physicsBones[i] != null && !physicsByName.ContainsKey(physicsBones[i].name))
                {
                    physicsByName.Add(physicsBones[i].name, i);
                }
            }

            HashSet<Transform> visualBones = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer renderer in raceRenderers)
            {
                if (renderer == null || renderer.sharedMesh == null)
                {
                    continue;
                }

                Transform[] bones = renderer.bones;
                Matrix4x4[] bindPoses = renderer.sharedMesh.bindposes;
                if (bones == null || bindPoses.Length != bones.Length)
                {
                    return false;
                }

                for (int i = 0; i < bones.Length; i++)
                {
                    Transform visual = bones[i];
                    // A bone shared by several race renderers is linked only once.
                    if (visual == null || !visualBones.Add(visual))
                    {
                        continue;
                    }

                    if (!physicsByName.TryGetValue(visual.name, out int physicsIndex))
                    {
                        return false;
                    }

                    // Multiplying localToWorld by the inverse bind pose gives each bone's world
                    // transform at bind time. Comparing the two bind transforms yields offsets
                    // that do not depend on the current pose.
                    Matrix4x4 physicsBind = ragdoll.transform.localToWorldMatrix * physicsBindPoses[physicsIndex].inverse;
                    Matrix4x4 visualBind = renderer.transform.localToWorldMatrix * bindPoses[i].inverse;
                    Quaternion physicsBindRotation = physicsBind.rotation;
                    Quaternion visualBindRotation = visualBind.rotation;
                    int depth = 0;
                    for (Transform parent = visual.parent; parent != null; parent = parent.parent)
                    {
                        depth++;
                    }

                    _links.Add(new BoneLink
                    {
                        Visual = visual,
                        Physics = physicsBones[physicsIndex],
                        Depth = depth,
                        RotationOffset = Quaternion.Inverse(physicsBindRotation) * visualBindRotation,
                        RootOffset = Quaternion.Inverse(physicsBindRotation) * ((Vector3)visualBind.GetColumn(3) - (Vector3)physicsBind.GetColumn(3))
                    });
                }

                // Makes Unity recompute bounds every frame as the bones move, so the mesh is not
                // culled by its stale standing-pose bounds.
                renderer.updateWhenOffscreen = true;
            }

            _links.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            HashSet<Transform> linkedVisualBones = new HashSet<Transform>();
            foreach (BoneLink link in _links)
            {
                linkedVisualBones.Add(link.Visual);
            }

            foreach (BoneLink link in _links)
            {
                // A link is a root when none of its ancestors is linked. Non-root links get only a
                // rotation and inherit position through the hierarchy.
                link.Root = true;
                for (Transform parent = link.Visual.parent; parent != null; parent = parent.parent)
                {
                    if (linkedVisualBones.Contains(parent))
                    {
                        link.Root = false;
                        break;
                    }
                }
            }

            // Poses the clone at once, so its first rendered frame already follows the ragdoll.
            LateUpdate();
            return _links.Count > 0;
        }

        private void LateUpdate()
        {
            foreach (BoneLink link in _links)
            {
                if (link.Visual == null || link.Physics == null)
                {
                    continue;
                }

                // For a root bone whose physics bone has turned 90 degrees about Y and whose
                // RootOffset is (0,0,1), the visual is placed at physics.position + (1,0,0).
                Quaternion rotation = link.Physics.rotation;
                if (link.Root)
                {
                    link.Visual.SetPositionAndRotation(link.Physics.position + rotation * link.RootOffset, rotation * link.RotationOffset);
                }
                else
                {
                    link.Visual.rotation = rotation * link.RotationOffset;
                }
            }
        }
    }
}
