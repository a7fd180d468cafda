/*
 * Registers a fixed list of race prefab names with VisEquipmentPatches at game startup, and offers
 * two helpers for other code to use. A Harmony postfix on FejdStartup.Awake calls RegisterAll,
 * which passes each name to VisEquipmentPatches.Register. ApplyColorToAllRenderers tints every
 * renderer under a transform through per-slot property blocks. FindDeepChild searches a hierarchy
 * depth-first for a child by name.
 */
using UnityEngine;
using HarmonyLib;

namespace ObleTo.Systems
{
    /// <summary>
    /// LNE_PrefabRegistrar
    /// Autoregistro completo + utilidades:
    /// - Registro automГЎtico de TODOS los prefabs raciales en customArmors
    /// - RecoloraciГіn recursiva profunda (MaterialPropertyBlock)
    /// - FindDeepChild sin LINQ y sin nullable warnings
    /// </summary>
    public static class LNE_PrefabRegistrar
    {
        // ---------------------------------------------------------
        // LISTA COMPLETA DE PREFABS RACIALES
        // ---------------------------------------------------------
        private static readonly string[] AllRacePrefabs = new string[]
        {
            "LNE_Orcovil", "LNE_Orcoverde", "LNE_Orctraditional", "LNE_OrcoUrukai",
            "LNE_Troll", "LNE_potionelf", "LNE_potionelfodelbosqueoscuro", "LNE_Enano",
            "LNE_potionelfdark", "LNE_Mirmidon", "LNE_Nomuerto", "LNE_Tiefling", "LNE_Muspelheim",
            "LNE_Niflborn", "LNE_Jotun", "LNE_Draenei", "LNE_Goblin", "LNE_FulingRace",
            "LNE_TrollRace", "LNE_ELvenrace", "LNE_Krigen", "LNE_Krigenrace", "LNE_Draconian",
            "LNE_Naga", "LNE_GoblinHumanoid", "LNE_Minotaur", "LNE_Tauren",
            "LNE_HUMAN", "LNE_Eternal",
            "LNE_Werewolf", "LNE_nightfeeder", "LNE_Draugr", "LNE_Dvergr", "LNE_Ulfbjorn",
            "LNE_DvergrEspecial", "LNE_Fuling", "LNE_Naturaltroll", "LNE_Elves", "LNE_EternalAdmin"
        };

        // ---------------------------------------------------------
        // RegisterAll() вЂ” registra todo en customArmors
        // ---------------------------------------------------------
        public static void RegisterAll()
        {
            LNE_Logger.Debug("[LNE] Registrando TODOS los prefabs raciales para VisEquipmentPatch...");

            // Each name is registered inside its own try, so one failing name is logged and
            // skipped while the rest are still registered.
            foreach (string prefab in AllRacePrefabs)
            {
                try
                {
                    VisEquipmentPatches.Register(prefab);
                    LNE_Logger.Debug("[LNE] Registrado en customArmors: " + prefab);
                }
                catch
                {
                    // The exception itself is discarded, so only the prefab name appears in the
                    // warning.
                    UnityEngine.Debug.LogWarning("[LNE] No se pudo registrar prefab: " + prefab);
                }
            }
        }

        // ---------------------------------------------------------
        // RecoloraciГіn profunda
        // ---------------------------------------------------------
        public static void ApplyColorToAllRenderers(Transform root, Color color)
        {
            // Passing true includes inactive children. Unity also includes root's own renderers in
            // the result.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            foreach (var r in renderers)
            {
                if (!r) continue;

                // Materials are only read here and never replaced. The tint goes through property
                // blocks, so the shared material assets stay unchanged.
                Material[] mats = r.sharedMaterials;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;

                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // Reading the slot's existing block keeps any overrides already set on it.
                    // Index i ties the block to material slot i.
                    r.GetPropertyBlock(block, i);

                    // Only color properties the material's shader declares are written. A material
                    // with only _Color and _BaseColor gets both set, and one with none of the four
                    // gets its block back unchanged.
                    if (m.HasProperty("_SkinColor")) block.SetColor("_SkinColor", color);
                    if (m.HasProperty("_Color")) block.SetColor("_Color", color);
                    if (m.HasProperty("_BaseColor")) block.SetColor("_BaseColor", color);
                    if (m.HasProperty("_HairColor")) block.SetColor("_HairColor", color);

                    r.SetPropertyBlock(block, i);
                }
            }
        }
        // ---------------------------------------------------------
        // FindDeepChild (usado en otros parches)
        // ---------------------------------------------------------
        public static Transform FindDeepChild(Transform parent, string name)
        {
            // Unity's bool conversion also treats a destroyed object as null here.
            if (!parent) return null;

            // The search is depth-first and pre-order, and the parent itself is never compared. If
            // child A holds a descendant named X and the later child B is named X, A's descendant
            // is returned.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);

                if (c.name == name)
                    return c;

                Transform nested = FindDeepChild(c, name);
                if (nested)
                    return nested;
            }

            // Reached when no descendant has the name.
            return null;
        }
    }

    // ---------------------------------------------------------
    // Auto-registro al iniciar el juego
    // ---------------------------------------------------------
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class LNE_AutoRegisterPatch
    {
        /// <summary>
        /// Runs after FejdStartup.Awake finishes, once for each time Awake runs.
        /// </summary>
        private static void Postfix()
        {
            LNE_PrefabRegistrar.RegisterAll();
        }
    }
}
