/*
 * Harmony postfixes on VisEquipment redraw and hair-color changes attach per-race eyebrow meshes
 * to players and keep them in step with the body. RefreshEyebrows finds the race from several
 * player sources, picks an eyebrow item from the race table by model index, and removes visuals
 * left by other races. It clones that item under the VisEquipment, stripping its network and drop
 * parts, and gives it the hair material. LNE_EyebrowBoneBinding re-skins the clone onto the body's
 * bones, and the hair colour is applied per material slot. LNE_EyebrowRuntimeState on the same
 * object records what was applied, so repeated calls in one frame, or calls with nothing changed,
 * return early.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    [HarmonyPatch]
    class GestorVisualDeCejasMultiples
    {
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        public static void SincronizarCejas3D(VisEquipment __instance)
        {
            // Runs after each equipment update, so a race change made by equipping an item redraws
            // the eyebrows in the same pass.
            RefreshEyebrows(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        [HarmonyPostfix]
        public static void SincronizarCejas3DUpdateVisuals(VisEquipment __instance)
        {
            RefreshEyebrows(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetHairColor")]
        [HarmonyPostfix]
        public static void SincronizarColorAlCambiarPelo(VisEquipment __instance, Vector3 color)
        {
            // The new colour is passed as a forced value because it is what the caller has just
            // set; forcing it also bypasses both early-return checks in RefreshEyebrows.
            RefreshEyebrows(__instance, color);
        }

        private static void RefreshEyebrows(VisEquipment vis,
            Vector3? forcedHairColor = null)
        {
            if (vis == null || vis.m_bodyModel == null) return;
            // A VisEquipment that is not a player but carries a Character (a creature or NPC) gets
            // no eyebrows; non-player objects without a Character still go through.
            if (!vis.m_isPlayer && vis.TryGetComponent<Character>(out Character character)) return;

            Transform visTransform = vis.transform;
            string currentModelPrefab = GetActiveRacePrefab(vis);

            bool isMale = vis.GetModelIndex() != 0;
            string item1Id = null;
            // Each table entry holds two item ids: a model index of 0 takes the first, any other
            // index takes the second, or the first when the entry has only one. An empty entry, as
            // for a Tauren with a nonzero model index, leaves item1Id empty, which later removes
            // every eyebrow visual.
            if (PocionesYVisuales.TryGetValue(currentModelPrefab, out string[] eyebrowItems))
            {
                string maleItem = eyebrowItems[0];
                string femaleItem = eyebrowItems.Length > 1 ? eyebrowItems[1] : eyebrowItems[0];
                item1Id = isMale ? femaleItem : maleItem;
            }

            string instanceName = string.IsNullOrEmpty(item1Id) ? null : "LNE_Visual_" + item1Id;
            LNE_EyebrowRuntimeState state =
                vis.GetComponent<LNE_EyebrowRuntimeState>();
            if (state == null)
            {
                state = vis.gameObject.AddComponent<LNE_EyebrowRuntimeState>();
            }

            Vector3 resolvedHairColor = ResolveHairColor(vis, forcedHairColor);
            Transform instance = string.IsNullOrEmpty(instanceName)
                ? null
                : visTransform.Find(instanceName);
            Transform targetRoot = vis.m_bodyModel.rootBone;
            // Several postfixes can fire in the same frame; when nothing that affects the result
            // has changed since the last check this frame, the whole pass is skipped. A forced
            // colour always goes through.
            if (!forcedHairColor.HasValue &&
                state.CheckedFrame == Time.frameCount &&
                state.CheckedRace == currentModelPrefab &&
                state.CheckedModel == vis.GetModelIndex() &&
                state.CheckedInstance == instance &&
                state.CheckedBody == vis.m_bodyModel &&
                state.CheckedRoot == targetRoot &&
                state.CheckedColor == resolvedHairColor)
            {
                return;
            }

            state.CheckedFrame = Time.frameCount;
            state.CheckedRace = currentModelPrefab;
            state.CheckedModel = vis.GetModelIndex();
            state.CheckedInstance = instance;
            state.CheckedBody = vis.m_bodyModel;
            state.CheckedRoot = targetRoot;
            state.CheckedColor = resolvedHairColor;

            if (instance != null)
            {
                // The existing visual is re-bound before the second early return, so a swapped
                // body or root bone is picked up even when colour and selection are unchanged.
                RebindEyebrowSkinsIfNeeded(vis, instance.gameObject);
            }

            // The applied state matches when the model, visual name and colour are the same and
            // the colour differs by less than 0.001 in length (squared 0.000001), so float noise
            // from the ZDO does not cause a repaint.
            if (state.ModelIndex == vis.GetModelIndex() &&
                state.ActiveInstanceName == instanceName &&
                instance != null &&
                state.HasHairColor &&
                (state.HairColor - resolvedHairColor).sqrMagnitude < 0.000001f)
            {
                return;
            }

            // On a selection change, every known eyebrow visual except the new one is destroyed.
            // The set skips names shared by several races, such as CejasEnano used by two entries,
            // so each child is looked up only once.
            if (state.ActiveInstanceName != instanceName)
            {
                HashSet<string> knownNames = new HashSet<string>();
                foreach (string[] knownItems in PocionesYVisuales.Values)
                {
                    foreach (string knownItem in knownItems)
                    {
                        string knownName = string.IsNullOrEmpty(knownItem) ? null : "LNE_Visual_" + knownItem;
                        if (string.IsNullOrEmpty(knownName) || !knownNames.Add(knownName) || knownName == instanceName)
                        {
                            continue;
                        }

                        Transform staleCustomEyebrow = visTransform.Find(knownName);
                        if (staleCustomEyebrow != null) Object.Destroy(staleCustomEyebrow.gameObject);
                    }
                }
            }

            // With no eyebrow for this race/model, the state is recorded and HasHairColor cleared,
            // so a later selection is not matched as already applied.
            if (string.IsNullOrEmpty(item1Id))
            {
                state.ActiveInstanceName = null;
                state.ModelIndex = vis.GetModelIndex();
                state.HasHairColor = false;
                return;
            }

            Transform eyebrows = visTransform.Find(instanceName);

            if (eyebrows == null)
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(item1Id);
                // Only this Tauren id falls back to the network scene prefab list when ObjectDB
                // has no item by that name.
                if (prefab == null && item1Id == "cejatuaremasculino") prefab = ZNetScene.instance?.GetPrefab(item1Id);
                if (prefab == null) return;

                GameObject clon = Object.Instantiate(prefab, visTransform);
                clon.name = instanceName;

                // The clone is a visual only; its ZNetView and ItemDrop are removed so it does not
                // act as a networked or pickable item.
                ZNetView znView = clon.GetComponent<ZNetView>();
                if (znView != null) Object.Destroy(znView);

                ItemDrop itemDrop = clon.GetComponent<ItemDrop>();
                if (itemDrop != null) Object.Destroy(itemDrop);

                // Only CejasEnano gets private material copies. It is also the only case in which
                // AplicarColorPelo writes to the material itself, so the shared hair material is
                // never written to.
                bool usarMaterialPropio = item1Id == "CejasEnano";
                AplicarMaterialPelo(clon, usarMaterialPropio);
                RebindEyebrowSkinsIfNeeded(vis, clon);
                eyebrows = clon.transform;
            }

            if (eyebrows != null)
            {
                // This runs again even for a new clone (already bound above) and is cheap when
                // nothing changed, because Refresh only reassigns bones when a mapping differs.
                RebindEyebrowSkinsIfNeeded(vis, eyebrows.gameObject);
                bool usarMaterialPropio = item1Id == "CejasEnano";
                AplicarColorPelo(vis, eyebrows.gameObject, resolvedHairColor, usarMaterialPropio);
                state.ActiveInstanceName = instanceName;
                state.ModelIndex = vis.GetModelIndex();
                state.HairColor = resolvedHairColor;
                state.HasHairColor = true;
            }
        }

        /// <summary>
        /// Sources are tried in order: the racial equipment component's current item, the player's
        /// custom data, the networked ZDO string, then any equipped racial item in the inventory.
        /// Only then are visible equipment hashes used. An empty result matches no table entry, so
        /// no eyebrows are shown.
        /// </summary>
        private static string GetActiveRacePrefab(VisEquipment vis)
        {
            Player player = vis.GetComponent<Player>();
            if (player == null) player = vis.GetComponentInParent<Player>();

            if (player != null)
            {
                var equipment = player.GetComponent<ObleTo.Systems.LNE_RacialEquipment>();
                if (equipment != null && equipment.CurrentRaceItem != null &&
                    equipment.CurrentRaceItem.m_dropPrefab != null)
                {
                    return equipment.CurrentRaceItem.m_dropPrefab.name;
                }

                if (player.m_customData != null &&
                    player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string customRace) &&
                    !string.IsNullOrWhiteSpace(customRace))
                {
                    return customRace;
                }

                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        // The key is the same string as the custom-data key, hashed with the
                        // game's stable hash, so each peer reads the value the owner wrote.
                        string zdoRace = zdo.GetString(ZdoRacePrefabHash, "");
                        if (!string.IsNullOrWhiteSpace(zdoRace)) return zdoRace;
                    }
                }

                Inventory inventory = player.GetInventory();
                if (inventory != null)
                {
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (item == null || item.m_dropPrefab == null) continue;
                        if (!ObleTo.Systems.LNE_RacialItems.IsRacial(item)) continue;
                        if (item.m_equipped || player.IsItemEquiped(item)) return item.m_dropPrefab.name;
                    }
                }
            }

            string visibleRace = GetRaceFromVisEquipmentHashes(vis);
            if (!string.IsNullOrWhiteSpace(visibleRace)) return visibleRace;

            return "";
        }

        private static string GetRaceFromVisEquipmentHashes(VisEquipment vis)
        {
            if (vis == null) return "";

            // The nine visible slot hashes are compared with the stable hash of each racial prefab
            // name; 0 marks an empty slot and is skipped. The first prefab in RacialPrefabs order
            // that matches any slot wins.
            int[] currentItems =
            {
                vis.m_currentUtilityItemHash,
                vis.m_currentChestItemHash,
                vis.m_currentLegItemHash,
                vis.m_currentHelmetItemHash,
                vis.m_currentShoulderItemHash,
                vis.m_currentRightItemHash,
                vis.m_currentLeftItemHash,
                vis.m_currentRightBackItemHash,
                vis.m_currentLeftBackItemHash
            };

            foreach (string racialPrefab in ObleTo.Systems.LNE_RacialItems.RacialPrefabs)
            {
                if (string.IsNullOrWhiteSpace(racialPrefab)) continue;

                int racialHash = racialPrefab.GetStableHashCode();
                foreach (int currentItem in currentItems)
                {
                    if (currentItem == 0) continue;
                    if (currentItem == racialHash) return racialPrefab;
                }
            }

            return "";
        }

        /// <summary>
        /// A forced colour wins; a missing VisEquipment yields white.
        /// </summary>
        private static Vector3 ResolveHairColor(VisEquipment vis, Vector3? forcedHairColor)
        {
            if (forcedHairColor.HasValue) return forcedHairColor.Value;
            if (vis == null) return Vector3.one;

            Vector3 localColor = vis.m_hairColor;
            Player player = vis.GetComponent<Player>();
            if (player == null) player = vis.GetComponentInParent<Player>();
            ZNetView view = player != null
                ? player.m_nview
                : vis.GetComponentInParent<ZNetView>();

            // For a remote player the owner's synced ZDO colour is preferred, with the local
            // VisEquipment colour as the fallback when the key is absent.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                    return zdo.GetVec3(ZDOVars.s_hairColor, localColor);
            }

            if (player != null)
            {
                // Any exception from GetHairColor is swallowed so the lookup falls through to the
                // ZDO and then the local colour.
                try { return player.GetHairColor(); }
                catch { }
            }

            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                    return zdo.GetVec3(ZDOVars.s_hairColor, localColor);
            }

            return localColor;
        }

        /// <summary>
        /// The binding component is added once per visual and reused. The target skin is the
        /// ragdoll component's race body skin when present, otherwise the VisEquipment body model.
        /// </summary>
        private static void RebindEyebrowSkinsIfNeeded(VisEquipment vis, GameObject visual)
        {
            if (vis == null || vis.m_bodyModel == null || visual == null) return;

            LNE_EyebrowBoneBinding binding =
                visual.GetComponent<LNE_EyebrowBoneBinding>();
            if (binding == null)
            {
                binding = visual.AddComponent<LNE_EyebrowBoneBinding>();
            }

            ObleTo.Systems.LNE_RaceRagdollVisual ragdoll =
                vis.GetComponent<ObleTo.Systems.LNE_RaceRagdollVisual>();
            SkinnedMeshRenderer visualBodySkin = ragdoll != null
                ? ragdoll.RaceBodySkin
                : null;
            binding.Refresh(visualBodySkin != null ? visualBodySkin : vis.m_bodyModel);
            // AttachTaurenTuft is called only when the VisEquipment has no ragdoll component.
            if (ragdoll == null)
            {
                ObleTo.Systems.LNE_RaceTailMotion.AttachTaurenTuft(vis, visual);
            }
        }

        /// <summary>
        /// Re-binds every eyebrow visual under this VisEquipment, inactive ones included, so they
        /// follow a swap to or from the ragdoll body skin.
        /// </summary>
        internal static void RebindRagdollEyebrows(VisEquipment vis)
        {
            if (vis == null) return;

            foreach (LNE_EyebrowBoneBinding binding
                in vis.GetComponentsInChildren<LNE_EyebrowBoneBinding>(true))
            {
                if (binding != null)
                    RebindEyebrowSkinsIfNeeded(vis, binding.gameObject);
            }
        }

        private static void AplicarMaterialPelo(GameObject visual, bool materialPropio)
        {
            if (visual == null || ObjectDB.instance == null) return;

            // The material is taken from the Hair3 item's first child renderer; if any step is
            // missing, the clone keeps its own materials.
            var realHair = ObjectDB.instance.GetItemPrefab("Hair3");
            if (realHair == null) return;

            var hairRenderer = realHair.GetComponentInChildren<Renderer>();
            if (hairRenderer == null) return;
            Material exactHairMat = hairRenderer.sharedMaterial;
            if (exactHairMat == null) return;

            LNE_EyebrowMaterialOwner owner = null;
            if (materialPropio)
            {
                owner = visual.GetComponent<LNE_EyebrowMaterialOwner>();
                if (owner == null)
                {
                    owner = visual.AddComponent<LNE_EyebrowMaterialOwner>();
                }
            }

            foreach (Renderer rend in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null)
                {
                    continue;
                }

                // sharedMaterials returns an array that must be assigned back for the slot changes
                // to take effect. In own-material mode each slot gets a separate copy, tracked so
                // it is destroyed with the visual.
                Material[] sharedMaterials = rend.sharedMaterials;
                for (int i = 0; i < sharedMaterials.Length; i++)
                {
                    if (materialPropio)
                    {
                        Material propertyRig = new Material(exactHairMat);
                        owner.Track(propertyRig);
                        sharedMaterials[i] = propertyRig;
                    }
                    else
                    {
                        sharedMaterials[i] = exactHairMat;
                    }
                }

                rend.sharedMaterials = sharedMaterials;
            }
        }

        private static void AplicarColorPelo(
            VisEquipment vis,
            GameObject visual,
            Vector3? forcedHairColor = null,
            bool escribirMaterial = false)
        {
            if (vis == null || visual == null) return;

            // The caller passes the already resolved colour, so this returns it unchanged.
            Vector3 v3Color = ResolveHairColor(vis, forcedHairColor);
            Color colorFinal = new Color(v3Color.x, v3Color.y, v3Color.z, 1f);

            foreach (Renderer rend in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null)
                {
                    continue;
                }

                // One static property block is reused for every slot to avoid allocations. It is
                // cleared and reloaded per slot so values from another renderer do not leak in.
                MaterialPropertyBlock mpb = SharedColorBlock;
                Material[] sharedMaterials = rend.sharedMaterials;
                for (int m = 0; m < sharedMaterials.Length; m++)
                {
                    Material mat = sharedMaterials[m];
                    if (mat == null)
                    {
                        continue;
                    }

                    // Writing the material directly is only done for the private copies made by
                    // AplicarMaterialPelo.
                    if (escribirMaterial)
                    {
                        mat.color = colorFinal;
                        if (mat.HasProperty("_Color"))
                            mat.SetColor("_Color", colorFinal);
                        if (mat.HasProperty("_BaseColor"))
                            mat.SetColor("_BaseColor", colorFinal);
                        if (mat.HasProperty("_HairColor"))
                            mat.SetColor("_HairColor", colorFinal);
                        if (mat.HasProperty("_SkinColor"))
                            mat.SetColor("_SkinColor", colorFinal);
                    }

                    mpb.Clear();
                    rend.GetPropertyBlock(mpb, m);

                    // Only properties the shader declares are set, so one code path serves
                    // materials using any of these four colour names.
                    if (mat.HasProperty("_Color"))
                        mpb.SetColor("_Color", colorFinal);
                    if (mat.HasProperty("_BaseColor"))
                        mpb.SetColor("_BaseColor", colorFinal);
                    if (mat.HasProperty("_HairColor"))
                        mpb.SetColor("_HairColor", colorFinal);
                    if (mat.HasProperty("_SkinColor"))
                        mpb.SetColor("_SkinColor", colorFinal);

                    rend.SetPropertyBlock(mpb, m);
                }
            }
        }

        private static readonly int ZdoRacePrefabHash =
            "LNE_CurrentRacePrefab".GetStableHashCode();

        private static readonly MaterialPropertyBlock SharedColorBlock =
            new MaterialPropertyBlock();

        /// <summary>
        /// Maps a race prefab name to eyebrow item ids: first for model index 0, second for other
        /// indices. Keys are matched exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, string[]> PocionesYVisuales = new Dictionary<string, string[]>
        {
            { "LNE_Enano", new[] { "CejasEnano", "CejasEnano" } },
            { "LNE_Tauren", new[] { "cejatuaremasculino", "" } },
            { "LNE_Krigen", new[] { "Cejaskrigen", "" } },
            { "LNE_Krigenrace", new[] { "Cejaskrigen", "" } },
            { "LNE_Ulfbjorn", new[] { "CejasEnano", "CejasEnano" } },
            { "LNE_potionelf", new[] { "CejasElfo", "CejasElfa" } },
            { "LNE_potionelfodelbosqueoscuro", new[] { "CejasElfodelanoche", "CejasElfadelanoche" } },
            { "LNE_Human", new[] { "CejasHumano", "CejasFemale" } },
            { "LNE_HUMAN", new[] { "CejasHumano", "CejasFemale" } },
            { "LNE_Elves", new[] { "CejasHumano", "CejasFemale" } },
            { "LNE_potionelfdark", new[] { "CejasElfa1", "CejasElfa2" } },
            { "LNE_Dvergr", new[] { "Cejasdvergermen", "Cejasdvergerwoman" } },
            { "LNE_DvergrEspecial", new[] { "Cejasdvergermen", "Cejasdvergerwoman" } }
        };
    }
    /// <summary>
    /// Re-skins a cloned eyebrow mesh onto another skeleton by matching bone names.
    /// </summary>
    internal sealed class LNE_EyebrowBoneBinding : MonoBehaviour
    {
        private sealed class Skin
        {
            /// <summary>
            /// Names keeps the original bone names from Awake, since the renderer's bones are later
            /// replaced; Bound holds the last matched body bones per index.
            /// </summary>
            internal SkinnedMeshRenderer Renderer;
            internal string[] Names;
            internal Transform[] Bound;
        }

        private readonly List<Skin> _skins = new List<Skin>();
        private readonly Dictionary<string, Transform> _targets =
            new Dictionary<string, Transform>();

        private void Awake()
        {
            // Runs when the component is added, so the bone names are read from the clone before
            // any rebinding.
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] source = renderer.bones;
                string[] names = new string[source.Length];
                for (int i = 0; i < source.Length; i++)
                    names[i] = source[i] != null ? source[i].name : null;
                _skins.Add(new Skin
                {
                    Renderer = renderer,
                    Names = names,
                    Bound = new Transform[source.Length]
                });
            }
        }

        internal void Refresh(SkinnedMeshRenderer body)
        {
            // A name map of the body bones is rebuilt on every call; with duplicate names the
            // later bone wins.
            if (body == null || body.rootBone == null) return;

            _targets.Clear();
            foreach (Transform bone in body.bones)
                if (bone != null) _targets[bone.name] = bone;

            foreach (Skin skin in _skins)
            {
                if (skin.Renderer == null) continue;
                bool dirty = skin.Renderer.rootBone != body.rootBone;
                // A skin is complete only if it has at least one bone and every stored name exists
                // on the body. Otherwise its renderer is hidden instead of being drawn with
                // unresolved bones.
                bool complete = skin.Names.Length > 0;
                for (int i = 0; i < skin.Names.Length; i++)
                {
                    Transform match = null;
                    if (skin.Names[i] == null ||
                        !_targets.TryGetValue(skin.Names[i], out match))
                        complete = false;
                    if (skin.Bound[i] != match)
                    {
                        skin.Bound[i] = match;
                        dirty = true;
                    }
                }

                skin.Renderer.enabled = complete;
                if (!complete) continue;
                // Bones, root and bounds are reassigned only on a change. Copying the body's local
                // bounds keeps the eyebrows culled with the body.
                if (dirty)
                {
                    skin.Renderer.rootBone = body.rootBone;
                    skin.Renderer.bones = skin.Bound;
                    skin.Renderer.localBounds = body.localBounds;
                }
            }
        }
    }

    /// <summary>
    /// Per-VisEquipment cache: the Checked fields drive the same-frame skip, the others record what
    /// was last applied.
    /// </summary>
    internal sealed class LNE_EyebrowRuntimeState : MonoBehaviour
    {
        /// <summary>
        /// -1 never equals a frame count, so the first call never hits the same-frame skip.
        /// </summary>
        internal int CheckedFrame = -1;
        /// <summary>
        /// -999 matches no model index, so the first applied-state check fails.
        /// </summary>
        internal int ModelIndex = -999;
        internal int CheckedModel;
        internal string CheckedRace;
        internal Transform CheckedInstance;
        internal Transform CheckedRoot;
        internal SkinnedMeshRenderer CheckedBody;
        internal Vector3 CheckedColor;
        internal string ActiveInstanceName;
        internal Vector3 HairColor;
        internal bool HasHairColor;
    }

    /// <summary>
    /// Owns the private material copies of one eyebrow visual and destroys them when the visual is
    /// destroyed.
    /// </summary>
    internal sealed class LNE_EyebrowMaterialOwner : MonoBehaviour
    {
        private readonly List<Material> _materials =
            new List<Material>();

        internal void Track(Material material)
        {
            if (material != null) _materials.Add(material);
        }

        private void OnDestroy()
        {
            foreach (Material material in _materials)
            {
                if (material != null) Object.Destroy(material);
            }
            _materials.Clear();
        }
    }
}
