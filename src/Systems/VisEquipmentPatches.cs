/*
 * Harmony patches on VisEquipment let items registered in customArmors attach full race bodies
 * instead of ordinary armor. The AttachItem and AttachArmor prefixes handle registered hashes
 * themselves: they instantiate children of the prefab's attach_male or attach_female node, and
 * parent "skin" children beside the player body with the body's bones. Each skin is tagged with an
 * LNE_RaceBodyMarker that lists its body and face renderers, and each of those renderers gets a
 * private material built from the player's body material. The UpdateEquipmentVisuals postfix then
 * finds the marker once per VisEquipment through a weak-keyed cache. On every refresh it reapplies
 * those materials, blanks chest and leg textures on faces, hides hair and beard for LNE_Draugr,
 * and switches hair or beard cloth off or back on.
 */
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ObleTo.Systems;

public static class VisEquipmentPatches
{
    /// <summary>
    /// Stable name hashes that both prefixes check with a linear Contains. Register appends without
    /// deduplicating, and a duplicate does not change the Contains result.
    /// </summary>
    public static readonly List<int> customArmors = new List<int>();

    /// <summary>
    /// Every overload ends in the int version. A GameObject registers by its name, an
    /// ItemManager.Item by its Prefab, and a string by GetStableHashCode(), so the hash must equal
    /// the itemHash that VisEquipment later passes in.
    /// </summary>
    public static void Register(this GameObject obj) => Register(obj.name);
    public static void Register(this ItemManager.Item item) => Register(item.Prefab);
    public static void Register(this string itemName) { Register(itemName.GetStableHashCode()); }
    public static void Register(int hash)
    {
        customArmors.Add(hash);
    }

    // One linked race can use several body meshes across its colors/variants. Never assume the
    // parent player's shared skin material fits them. The first copy is a materials-only clone
    // (shader parameters + owned textures), never bones/weights.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class LNE_VisEquipment_UpdateEquipmentVisuals_Patch
    {
        /// <summary>
        /// A 1x1 transparent texture created lazily on the first refresh that has face renderers,
        /// then shared by every VisEquipment.
        /// </summary>
        private static Texture2D clearTex = null;
        /// <summary>One cache per VisEquipment, so several open inventories (your character,
        /// the trader's, a boss") do not keep swapping the same cached transforms.</summary>
        private static readonly ConditionalWeakTable<VisEquipment, MarkerCache> Markers = new ConditionalWeakTable<VisEquipment, MarkerCache>();
        /// <summary>Races whose hair/beard follows vanilla (Context Section 2.4: LNE_HUMAN/LNE_MIDGAR
        /// are "-" in the physics columns; creator lineages inherit their source race).</summary>
        private static readonly HashSet<string> HumanRaces = new HashSet<string>(StringComparer.Ordinal) { "LNE_HUMAN", "LNE_Human", "LNE_MIDGAR", "LNE_Midgar" };
        /// <summary>Per-type "enabled" access for the MagicaCloth entry types.</summary>
        private static readonly Dictionary<Type, PropertyInfo> EnabledProps = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Per-VisEquipment state: the marker lookup result plus the hair and beard cloth
        /// bookkeeping that UpdateHairCloth compares against on each refresh.
        /// </summary>
        private sealed class MarkerCache
        {
            /// <summary>
            /// The m_visual transform the marker was searched under; when it differs, the postfix
            /// searches again.
            /// </summary>
            internal Transform Visual;
            internal LNE_RaceBodyMarker Marker;
            /// <summary>
            /// The hair and beard instances the cloth list was collected from; a new instance means
            /// the list refers to stale components.
            /// </summary>
            internal GameObject HairGo;
            internal GameObject BeardGo;
            /// <summary>
            /// The lineage seen at the last rebuild, or null when there was no marker.
            /// </summary>
            internal string HairRace;
            /// <summary>
            /// Whether cloth was being forced off at the last rebuild. Together with HairRace and
            /// the two instances, this decides when to restore and recollect.
            /// </summary>
            internal bool HairOff;
            /// <summary>
            /// Reused for every face renderer of this VisEquipment; the postfix clears it and
            /// refills it each refresh.
            /// </summary>
            internal readonly MaterialPropertyBlock FaceBlock = new MaterialPropertyBlock();
            /// <summary>Every Cloth/MagicaCloth component under the hair/beard instances, with
            /// its original "enabled" state, so races that put cloth on hair can have it switched
            /// off without permanently losing anything.</summary>
            internal readonly List<KeyValuePair<Component, bool>> HairCloth = new List<KeyValuePair<Component, bool>>();
        }

        /// <summary>
        /// Runs after every UpdateEquipmentVisuals. Order: cache lookup, hair cloth update, Draugr
        /// hair hiding, body materials, then face materials and property blocks.
        /// </summary>
        [UsedImplicitly]
        static void Postfix(VisEquipment __instance)
        {
            // m_bodyModel is needed later as the material template and as the source of the face
            // property block.
            if (__instance == null || __instance.m_bodyModel == null)
            {
                return;
            }

            // Vanilla refreshes the equipment visuals constantly (held items, sheathing,
            // combat...). Scanning every child of the whole character for a marker on each of
            // those refreshes was the per-inventory cost; the marker is found once per model and
            // revalidated cheaply afterwards.
            if (!__instance.m_visual)
            {
                return;
            }

            // Creates the cache on first use. ConditionalWeakTable drops the entry once the
            // VisEquipment is collected, so no manual cleanup is needed.
            MarkerCache cache = Markers.GetValue(__instance, static _ => new MarkerCache());
            // Searches again only when the visual was swapped, when the cached marker was
            // destroyed (Unity compares it equal to null), or when the marker no longer sits under
            // the current visual. The search includes inactive children and may yield null.
            if (cache.Visual != __instance.m_visual.transform || cache.Marker == null
                || !cache.Marker.transform.IsChildOf(__instance.m_visual.transform))
            {
                cache.Visual = __instance.m_visual.transform;
                cache.Marker = __instance.m_visual.GetComponentInChildren<LNE_RaceBodyMarker>(true);
            }

            LNE_RaceBodyMarker raceMarker = cache.Marker;

            // Called before the null check, so a character that loses its race marker still gets a
            // rebuild with off false, which restores the captured cloth states.
            UpdateHairCloth(__instance, cache, raceMarker);

            if (raceMarker == null)
            {
                return;
            }

            HideVanillaHairAndBeardForDraugr(__instance, raceMarker);

            // Reapplied every refresh. LNE_OwnedRaceMaterial.Apply only rebuilds its material when
            // the renderer shows something else; otherwise it recopies the template and the source
            // textures.
            if (raceMarker.BodyRenderers != null)
            {
                foreach (SkinnedMeshRenderer body in raceMarker.BodyRenderers)
                {
                    if (body)
                    {
                        ApplyPlayerShaderToRaceRenderer(__instance, body);
                    }
                }
            }

            if (raceMarker.FaceRenderers != null && raceMarker.FaceRenderers.Count > 0)
            {
                if (clearTex == null)
                {
                    clearTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                    clearTex.SetPixel(0, 0, Color.clear);
                    clearTex.Apply();
                }

                // One PropertyBlock per active player body, reused every refresh (it used to be
                // allocated for every face renderer, every time).
                MaterialPropertyBlock props = cache.FaceBlock;
                // Clear empties the block, then GetPropertyBlock fills it with the body renderer's
                // current per-renderer values. The four chest and leg slots are then replaced with
                // the transparent texture, so faces share the body's block without the chest and
                // leg textures.
                props.Clear();
                __instance.m_bodyModel.GetPropertyBlock(props);
                props.SetTexture("_ChestTex", clearTex);
                props.SetTexture("_ChestBumpMap", clearTex);
                props.SetTexture("_LegsTex", clearTex);
                props.SetTexture("_LegsBumpMap", clearTex);

                foreach (SkinnedMeshRenderer face in raceMarker.FaceRenderers)
                {
                    if (face)
                    {
                        // The material is applied first and the block set afterwards, because
                        // per-renderer block values override the shared material's properties.
                        ApplyPlayerShaderToRaceRenderer(__instance, face);
                        face.SetPropertyBlock(props);
                    }
                }
            }
        }

        /// <summary>Context 14.1: cloth on hair/beard is OFF by default and follows the bone
        /// settings. Vanilla hair and beard are instantiated under the character anchor next to
        /// the body, where vanilla strands set to High can sway; for followed races their cloth
        /// is switched off, for races with physics enabled it is left alone.</summary>
        private static void UpdateHairCloth(VisEquipment vis, MarkerCache cache, LNE_RaceBodyMarker marker)
        {
            // A null marker gives a null lineage, which can never turn cloth off.
            string lineage = marker != null ? LNE_CreatorLineages.AppearanceSource(marker.RacePrefabName) : null;
            // Cloth is forced off only when hair physics is disabled, the lineage is non-empty,
            // and the lineage is not in HumanRaces. For example, "LNE_Human" with physics off
            // gives off = false, and any lineage with physics on also gives false.
            bool off = !LNE_RaceBonePositions.HairPhysics && !string.IsNullOrEmpty(lineage) && !HumanRaces.Contains(lineage);
            GameObject hairGo = vis.m_hairItemInstance;
            GameObject beardGo = vis.m_beardItemInstance;
            // A reference comparison; a destroyed or replaced hair or beard instance counts as a
            // change.
            bool instancesChanged = hairGo != cache.HairGo || beardGo != cache.BeardGo;

            // Losing sight of our marker on the active skin is not a race switch: with
            // interior/helmet body swaps and several simultaneous VisEquipment instances, the
            // marker of the active skin can be momentarily different. Only lineage/hair/beard
            // changes or instance changes may rebuild the list and restore the captured cloth
            // state; the catalog is re-read after their restore.
            if (instancesChanged || off != cache.HairOff || lineage != cache.HairRace)
            {
                // Restore runs before the cache fields are overwritten, so components captured for
                // the previous instances get their recorded state back before the list is cleared.
                RestoreHairCloth(cache);
                cache.HairGo = hairGo;
                cache.BeardGo = beardGo;
                cache.HairOff = off;
                cache.HairRace = lineage;
                // When off is false the list stays empty after the restore, so nothing remains
                // switched off.
                if (off)
                {
                    CollectHairCloth(hairGo, cache.HairCloth);
                    CollectHairCloth(beardGo, cache.HairCloth);
                }
            }

            // Past this point, off is true and the list holds components collected while off.
            if (!off)
            {
                return;
            }

            // Unity: destroyed objects compare equal to null. Skip (and drop) dead components
            // and only toggle entries whose state actually differs.
            for (int i = cache.HairCloth.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt does not shift entries that are still to be
                // visited.
                Component dead = cache.HairCloth[i].Key;
                if (dead == null)
                {
                    cache.HairCloth.RemoveAt(i);
                    continue;
                }

                // Components that something has re-enabled since collection are switched off
                // again. The stored bool keeps the state captured at collection, so a later
                // restore still uses that state.
                if (ClothEnabled(dead))
                {
                    SetClothEnabled(dead, false);
                    ClearClothMotion(dead.transform);
                }
            }
        }

        /// <summary>
        /// Records each cloth-like component under the instance, including inactive ones, with its
        /// enabled state at that moment, and switches off those that were on. Recording happens
        /// before disabling, so RestoreHairCloth knows which ones to turn back on.
        /// </summary>
        private static void CollectHairCloth(GameObject go, List<KeyValuePair<Component, bool>> list)
        {
            if (go == null)
            {
                return;
            }

            foreach (Component component in go.GetComponentsInChildren<Component>(true))
            {
                if (!IsClothComponent(component))
                {
                    continue;
                }

                bool wasEnabled = ClothEnabled(component);
                list.Add(new KeyValuePair<Component, bool>(component, wasEnabled));
                if (wasEnabled)
                {
                    SetClothEnabled(component, false);
                    ClearClothMotion(component.transform);
                }
            }
        }

        /// <summary>
        /// Re-enables only entries that were enabled when captured and still exist; entries
        /// captured as disabled are left as they are. The list is then cleared for the next
        /// collection.
        /// </summary>
        private static void RestoreHairCloth(MarkerCache cache)
        {
            foreach (KeyValuePair<Component, bool> entry in cache.HairCloth)
            {
                if (entry.Key != null && entry.Value)
                {
                    SetClothEnabled(entry.Key, true);
                }
            }

            cache.HairCloth.Clear();
        }

        /// <summary>
        /// Matches by type name so no compile-time reference to a cloth library is needed.
        /// UnityEngine.Cloth matches exactly; a type starting with "Magica" matches if its name
        /// also contains "Cloth" or "Deformer"; a "Magica" type with neither word does not match.
        /// </summary>
        internal static bool IsClothComponent(Component c)
        {
            if (c == null)
            {
                return false;
            }

            string typeName = c.GetType().Name;
            return typeName == "Cloth"
                   || (typeName.StartsWith("Magica", StringComparison.Ordinal) && (typeName.IndexOf("Cloth", StringComparison.Ordinal) >= 0 || typeName.IndexOf("Deformer", StringComparison.Ordinal) >= 0));
        }

        /// <summary>
        /// Looks up the public "enabled" property once per type and caches the result, including
        /// null when the property is missing or not a bool, so later calls skip reflection.
        /// </summary>
        private static PropertyInfo EnabledProp(Component c)
        {
            Type t = c.GetType();
            if (!EnabledProps.TryGetValue(t, out PropertyInfo p))
            {
                p = t.GetProperty("enabled");
                if (p != null && p.PropertyType != typeof(bool))
                {
                    p = null;
                }

                EnabledProps[t] = p;
            }

            return p;
        }

        /// <summary>
        /// Behaviour subclasses use .enabled directly. Others, such as UnityEngine.Cloth, go
        /// through reflection; a missing or unreadable property reads as false, so such a component
        /// is recorded as off and is never toggled.
        /// </summary>
        private static bool ClothEnabled(Component c)
        {
            if (c is Behaviour b)
            {
                return b.enabled;
            }

            PropertyInfo p = EnabledProp(c);
            return p != null && p.CanRead && (bool)p.GetValue(c, null);
        }

        /// <summary>
        /// Without a writable bool "enabled" property, the call does nothing.
        /// </summary>
        private static void SetClothEnabled(Component c, bool value)
        {
            if (c is Behaviour b)
            {
                b.enabled = value;
                return;
            }

            PropertyInfo p = EnabledProp(c);
            if (p != null && p.CanWrite)
            {
                p.SetValue(c, value, null);
            }
        }

        /// <summary>
        /// Checks only the given transform for a component whose type name is "Cloth", and calls
        /// its parameterless ClearTransformMotion through reflection when that method exists.
        /// Cloth-like components whose type is not named exactly "Cloth" are not affected here.
        /// </summary>
        internal static void ClearClothMotion(Transform t)
        {
            Component cloth = t != null ? t.GetComponent("Cloth") : null;
            if (cloth == null)
            {
                return;
            }

            // Cloth.ClearTransformMotion() so the major move does not smear stale positions into
            // the restored cloth (Context 14.2, like the equipment-physics transitions).
            MethodInfo m = cloth.GetType().GetMethod("ClearTransformMotion", Type.EmptyTypes);
            if (m != null)
            {
                m.Invoke(cloth, null);
            }
        }

        /// <summary>
        /// Applies only when RacePrefabName is exactly "LNE_Draugr". It deactivates every transform
        /// under the visual whose name starts with "hair" or "beard" in any case: "Beard5" matches,
        /// "Head" does not. It runs on every refresh, so newly attached hair is hidden as well.
        /// </summary>
        private static void HideVanillaHairAndBeardForDraugr(VisEquipment vis, LNE_RaceBodyMarker raceMarker)
        {
            if (raceMarker.RacePrefabName != "LNE_Draugr" || vis.m_visual == null)
            {
                return;
            }

            foreach (Transform t in vis.m_visual.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == vis.m_visual.transform)
                {
                    continue;
                }

                // Our own race body subtree must NEVER be touched -- a lineage body named
                // "Head"/"Hair" anywhere in it would otherwise be hidden (Context Section 8.2).
                if (t.GetComponentInParent<LNE_RaceBodyMarker>() != null)
                {
                    continue;
                }

                string n = t.name;
                if (n.StartsWith("hair", StringComparison.OrdinalIgnoreCase) || n.StartsWith("beard", StringComparison.OrdinalIgnoreCase))
                {
                    t.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Keeps one private material per race renderer, built from the player body material but
    /// carrying the race mesh's own textures. It puts the renderer's previous material back when
    /// destroyed.
    /// </summary>
    public sealed class LNE_OwnedRaceMaterial : MonoBehaviour
    {
        SkinnedMeshRenderer _renderer;
        Material _owned;
        Material _original;
        Texture _main;
        Texture _normal;
        Texture _emission;
        Color _emissionColor;
        bool _hasEmissionColor;

        internal void Apply(SkinnedMeshRenderer renderer, Material template)
        {
            // The material is rebuilt when none exists yet or when something else has replaced it
            // on the renderer. The textures are read from that current material, before the owned
            // copy is assigned, so they come from the race asset and not from the player.
            if (_owned == null || renderer.sharedMaterial != _owned)
            {
                if (_owned != null) Destroy(_owned);
                _renderer = renderer;
                _original = renderer.sharedMaterial;
                _main = Read(_original, "_MainTex");
                _normal = Read(_original, "_BumpMap");
                _emission = Read(_original, "_EmissionMap");
                _hasEmissionColor = _original != null && _original.HasProperty("_EmissionColor");
                _emissionColor = _hasEmissionColor ? _original.GetColor("_EmissionColor") : Color.black;

                // The new material comes from one of three sources, tried in order: a copy of the
                // template, a copy of the race material switched to Custom/Player when that shader
                // is found, or a new material on Custom/Player or Standard. If neither shader is
                // found, the method returns with nothing assigned.
                if (template != null) _owned = new Material(template);
                else if (_original != null)
                {
                    _owned = new Material(_original);
                    Shader shader = Shader.Find("Custom/Player");
                    if (shader != null) _owned.shader = shader;
                }
                else
                {
                    Shader shader = Shader.Find("Custom/Player") ?? Shader.Find("Standard");
                    if (shader == null) return;
                    _owned = new Material(shader);
                }
                renderer.sharedMaterial = _owned;
            }

            // Override the host-scene Player material with the template while preserving
            // the explicit source texture slots, including normal maps and the empty beard stack.
            if (template != null && template != _owned)
            {
                // Template properties are copied first and the captured race textures written
                // afterwards; in the reverse order the template's textures would overwrite the
                // race's. Because this copy runs on every call, changes to the player's material
                // reach the race mesh on the next refresh.
                if (_owned.shader != template.shader) _owned.shader = template.shader;
                _owned.CopyPropertiesFromMaterial(template);
            }
            if (_main != null && _owned.HasProperty("_MainTex")) _owned.SetTexture("_MainTex", _main);
            if (_normal != null && _owned.HasProperty("_BumpMap")) _owned.SetTexture("_BumpMap", _normal);
            // The captured emission color is written only together with the race's own emission
            // map.
            if (_emission != null && _owned.HasProperty("_EmissionMap"))
            {
                _owned.SetTexture("_EmissionMap", _emission);
                // Only the lineage's own textured parts emit; never inherit a parent's glow color.
                if (_hasEmissionColor && _owned.HasProperty("_EmissionColor"))
                    _owned.SetColor("_EmissionColor", _emissionColor);
            }
            // Overrides whatever _Color was copied from the template, so the race textures are
            // drawn untinted.
            if (_owned.HasProperty("_Color")) _owned.SetColor("_Color", Color.white);
        }

        /// <summary>
        /// Returns null when the material is null or lacks the property; callers then skip that
        /// slot.
        /// </summary>
        static Texture Read(Material material, string property)
            => material != null && material.HasProperty(property) ? material.GetTexture(property) : null;

        void OnDestroy()
        {
            if (_owned == null) return;
            // The previous material is put back only if the renderer still shows the owned one, so
            // a material assigned later by other code is left in place.
            if (_renderer != null && _renderer.sharedMaterial == _owned) _renderer.sharedMaterial = _original;
            Destroy(_owned);
        }
    }

    /// <summary>
    /// Tags a race skin instance. The postfix finds it through GetComponentInChildren and reuses
    /// the two lists on every refresh.
    /// </summary>
    public class LNE_RaceBodyMarker : MonoBehaviour
    {
        /// <summary>
        /// Set only by AttachArmorSkin; skins attached through the AttachItem prefix keep the empty
        /// string.
        /// </summary>
        public string RacePrefabName = string.Empty;
        public List<SkinnedMeshRenderer> BodyRenderers = new List<SkinnedMeshRenderer>();
        public List<SkinnedMeshRenderer> FaceRenderers = new List<SkinnedMeshRenderer>();
    }

    [HarmonyPatch(typeof(VisEquipment), "SetBeardEquipped")]
    static class LNE_BeardKeepVisiblePatch
    {
        [UsedImplicitly]
        static void Postfix(VisEquipment __instance, bool __result)
        {
            if (__result && __instance != null) KeepSkinVisible(__instance.m_beardItemInstance);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetHairEquipped")]
    static class LNE_HairKeepVisiblePatch
    {
        [UsedImplicitly]
        static void Postfix(VisEquipment __instance, bool __result)
        {
            if (__result && __instance != null) KeepSkinVisible(__instance.m_hairItemInstance);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetHairColor")]
    public static class LNE_BeardEyebrowsFollowHairColorPatch
    {
        static void Postfix(VisEquipment __instance, Vector3 color)
        {
            if (__instance == null || !__instance.m_visual) return;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    static class VisEquipment_AttachItem_Patch
    {
        [UsedImplicitly]
        static bool Prefix(VisEquipment __instance, int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, ref GameObject __result)
        {

            if (!customArmors.Contains(itemHash))
            {
                return true;
            }

            __result = null;

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (!itemPrefab)
            {
                return false;
            }

            // Any model index other than 0 reads the female attach root.
            bool isFemale = __instance.GetModelIndex() != 0;
            Transform attachRoot = itemPrefab.transform.Find(isFemale ? "attach_female" : "attach_male");
            if (!attachRoot)
            {
                return false;
            }

            GameObject source = null;
            GameObject instance;
            // The first child in order that qualifies wins. With backAttach, "attach_back" or
            // "attach" qualifies; without it, "attach" or "attach_skin" does. For children
            // [attach_skin, attach_back], backAttach true picks attach_back and false picks
            // attach_skin.
            for (int i = 0; i < attachRoot.childCount; i++)
            {
                Transform child = attachRoot.GetChild(i);
                if (backAttach && child.name == "attach_back")
                {
                    source = child.gameObject;
                    break;
                }

                if (child.name == "attach" || (!backAttach && child.name == "attach_skin"))
                {
                    source = child.gameObject;
                    break;
                }
            }

            if (!source)
            {
                return false;
            }

            instance = UnityEngine.Object.Instantiate(source);
            instance.SetActive(true);
            VisEquipment.CleanupInstance(instance);
            // Equip effects are enabled only when the caller asked for them; the armor path's
            // helpers always enable them.
            if (enableEquipEffects)
            {
                VisEquipment.EnableEquippedEffects(instance);
            }

            if (source.name == "attach_skin")
            {
                // A skin is placed beside the body model under the same parent and takes the
                // body's rootBone and bones array. The race mesh must therefore be weighted to the
                // same bone list in the same order to deform correctly.
                instance.transform.SetParent(__instance.m_bodyModel.transform.parent);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;

                LNE_RaceBodyMarker marker = instance.GetComponent<LNE_RaceBodyMarker>();
                // A marker already present on the prefab copy is reused; this path does not set
                // RacePrefabName.
                if (marker == null) marker = instance.AddComponent<LNE_RaceBodyMarker>();

                SkinnedMeshRenderer[] renderers = instance.GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    renderer.rootBone = __instance.m_bodyModel.rootBone;
                    renderer.bones = __instance.m_bodyModel.bones;

                    string name = renderer.name;
                    // Renderers are classified by exact name. Names in neither list keep their own
                    // material and are not tracked by the marker, and the Contains checks stop a
                    // prefab-provided list from gaining duplicates.
                    bool isBody = name == "body" || name == "bodyfem" || name == "male" || name == "bodyfem.004" || name == "body.001"
                                  || name == "Body" || name == "bodyfem.001" || name == "bodyfemale"
                                  || name == "EnanoMen.002" || name == "Fenring_001.001" || name == "Fenring_001.002"
                                  || name == "Cuerpotrollfemeninop" || name == "caraelfoosc";
                    bool isFace = name == "Caraorco" || name == "orejas" || name == "Head" || name == "head"
                                  || name == "Trollhands" || name == "Caratroll" || name == "Cuernos"
                                  || name == "Horn1" || name == "Horn2" || name == "Horn3"
                                  || name == "Dragon.001" || name == "Dientes" || name == "Aro";

                    if (isBody)
                    {
                        if (!marker.BodyRenderers.Contains(renderer)) marker.BodyRenderers.Add(renderer);
                        ApplyPlayerShaderToRaceRenderer(__instance, renderer);
                    }
                    else if (isFace)
                    {
                        if (!marker.FaceRenderers.Contains(renderer)) marker.FaceRenderers.Add(renderer);
                        ApplyPlayerShaderToRaceRenderer(__instance, renderer);
                    }
                }
            }
            else
            {
                instance.transform.SetParent(joint);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
            }

            // The variant is set up on the first IEquipmentVisual found anywhere under the
            // instance.
            instance.GetComponentInChildren<IEquipmentVisual>()?.Setup(variant);
            __result = instance;

            return false;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
    static class VisEquipment_AttachArmor_Patch
    {
        [UsedImplicitly]
        static bool Prefix(VisEquipment __instance, int itemHash, int variant, ref List<GameObject> __result)
        {
            if (!customArmors.Contains(itemHash))
            {
                return true;
            }

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (!itemPrefab)
            {
                return false;
            }

            bool isFemale = __instance.GetModelIndex() != 0;
            Transform attachRoot = itemPrefab.transform.Find(isFemale ? "attach_female" : "attach_male");
            if (!attachRoot)
            {
                return false;
            }

            __result = new List<GameObject>();
            for (int i = 0; i < attachRoot.childCount; i++)
            {
                Transform child = attachRoot.GetChild(i);
                if (!child.name.CustomStartsWith("attach_"))
                {
                    continue;
                }

                // Substring(7) drops the seven characters of "attach_": "attach_skin" becomes
                // "skin", which is handled as a race skin, and any other remainder is looked up as
                // a joint name.
                string jointName = child.name.Substring(7);
                if (jointName == "skin")
                {
                    // itemPrefab.name becomes the marker's RacePrefabName, which later drives
                    // lineage lookup and the Draugr check.
                    GameObject skin = AttachArmorSkin(__instance, child, variant, false, itemPrefab.name);
                    __result.Add(skin);
                    continue;
                }

                // A depth-first search by name under the visual; children whose joint is not found
                // are skipped without adding anything.
                Transform joint = Utils.FindChild(__instance.m_visual.transform, jointName, Utils.IterativeSearchType.DepthFirst);
                if (!joint)
                {
                    continue;
                }

                GameObject attached = AttachItem(child, joint, variant);
                __result.Add(attached);
            }

            return false;
        }
    }

    /// <summary>
    /// Copies the attach child under the joint at zero local offset. A negative variant skips
    /// Setup; CleanupInstance and EnableEquippedEffects run after Setup.
    /// </summary>
    private static GameObject AttachItem(Transform child, Transform joint, int variant)
    {
        GameObject instance = UnityEngine.Object.Instantiate(child.gameObject);
        instance.SetActive(true);
        instance.transform.SetParent(joint);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        if (variant >= 0)
        {
            instance.GetComponentInChildren<IEquipmentVisual>()?.Setup(variant);
        }

        VisEquipment.CleanupInstance(instance);
        VisEquipment.EnableEquippedEffects(instance);

        return instance;
    }

    /// <summary>
    /// Instantiates the skin at the body model's world pose under the body's parent, tags it with
    /// the race name, rebinds it to the body skeleton unless preserveSourceBones is set, and gives
    /// named body and face renderers owned materials. The only caller passes false.
    /// </summary>
    private static GameObject AttachArmorSkin(VisEquipment __instance, Transform child, int variant, bool preserveSourceBones, string racePrefabName)
    {

        GameObject instance = UnityEngine.Object.Instantiate(child.gameObject, __instance.m_bodyModel.transform.position, __instance.m_bodyModel.transform.rotation, __instance.m_bodyModel.transform.parent);
        instance.SetActive(true);

        LNE_RaceBodyMarker marker = instance.GetComponent<LNE_RaceBodyMarker>();
        if (marker == null) marker = instance.AddComponent<LNE_RaceBodyMarker>();
        marker.RacePrefabName = racePrefabName;

        SkinnedMeshRenderer[] renderers = instance.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (!preserveSourceBones)
            {
                renderer.rootBone = __instance.m_bodyModel.rootBone;
                renderer.bones = __instance.m_bodyModel.bones;
            }
            string name = renderer.name;
                    bool isBody = name == "body" || name == "bodyfem" || name == "male" || name == "bodyfem.004" || name == "body.001"
                                  || name == "Body" || name == "bodyfem.001" || name == "bodyfemale"
                                  || name == "EnanoMen.002" || name == "Fenring_001.001" || name == "Fenring_001.002"
                                  || name == "Cuerpotrollfemeninop" || name == "caraelfoosc";
                    bool isFace = name == "Caraorco" || name == "orejas" || name == "Head" || name == "head"
                                  || name == "Trollhands" || name == "Caratroll" || name == "Cuernos"
                                  || name == "Horn1" || name == "Horn2" || name == "Horn3"
                                  || name == "Dragon.001" || name == "Dientes" || name == "Aro";

            if (isBody)
            {
                if (!marker.BodyRenderers.Contains(renderer)) marker.BodyRenderers.Add(renderer);
                ApplyPlayerShaderToRaceRenderer(__instance, renderer);
            }
            else if (isFace)
            {
                if (!marker.FaceRenderers.Contains(renderer)) marker.FaceRenderers.Add(renderer);
                ApplyPlayerShaderToRaceRenderer(__instance, renderer);
            }
        }

        // Only the root object is checked for IEquipmentVisual here, unlike the AttachItem prefix,
        // which searches the children.
        instance.GetComponent<IEquipmentVisual>()?.Setup(variant);
        VisEquipment.CleanupInstance(instance);
        VisEquipment.EnableEquippedEffects(instance);
        // Races that declare a tail get a small local sway driven by the wearer's own velocity
        // and movement state (attached once, only when the source asset actually has a tail).
        LNE_RaceTailMotion.AttachTo(instance, racePrefabName, __instance.GetComponentInParent<Player>());
        return instance;
    }

    /// <summary>
    /// Adds LNE_OwnedRaceMaterial to a renderer once and reuses it afterwards, always passing the
    /// body model's current shared material as the template. Called both at attach time and on
    /// every visual refresh.
    /// </summary>
    private static void ApplyPlayerShaderToRaceRenderer(VisEquipment vis, SkinnedMeshRenderer renderer)
    {
        if (vis == null || vis.m_bodyModel == null || renderer == null) return;
        // Keep the source Material graph private, while still adopting the Player shader.
        LNE_OwnedRaceMaterial owned = renderer.GetComponent<LNE_OwnedRaceMaterial>();
        if (owned == null) owned = renderer.gameObject.AddComponent<LNE_OwnedRaceMaterial>();
        owned.Apply(renderer, vis.m_bodyModel.sharedMaterial);
    }

    /// <summary>
    /// Covers inactive children too, so renderers activated later are already set.
    /// </summary>
    private static void KeepSkinVisible(GameObject instance)
    {
        if (instance == null) return;
        foreach (SkinnedMeshRenderer renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer != null) renderer.updateWhenOffscreen = true;
    }
}
