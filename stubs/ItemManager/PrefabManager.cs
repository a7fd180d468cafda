// Stand-in for ItemManager's PrefabManager (loads the plug-in's embedded asset bundles and puts its items into the game); a small replacement written from the plug-in's callers, not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>();
        private static bool _patched;

        // Finds the embedded resource "<...>.<folder>.<file>" in the loaded assemblies and loads it once.
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            string suffix = folderName + "." + assetBundleFileName;
            if (Bundles.TryGetValue(suffix, out AssetBundle cached) && cached != null)
            {
                return cached;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (resource != suffix && !resource.EndsWith("." + suffix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        AssetBundle bundle = AssetBundle.LoadFromStream(stream);
                        Bundles[suffix] = bundle;
                        return bundle;
                    }
                }
            }
            System.Console.WriteLine("[Warning:ItemManager] No embedded asset bundle ends with '" + suffix + "'.");
            return null;
        }

        // Patches the game's wake-up once, and puts the item in at once if the game is already up.
        public static void Register(Item item)
        {
            Patch();
            if (ZNetScene.instance != null)
            {
                item.AddTo(ZNetScene.instance);
            }
            if (ObjectDB.instance != null)
            {
                item.AddTo(ObjectDB.instance);
            }
        }

        private static void Patch()
        {
            if (_patched)
            {
                return;
            }
            _patched = true;
            MethodInfo dbPostfix = typeof(PrefabManager).GetMethod(nameof(ObjectDBAwakePostfix));
            PatchPostfix("ItemManager-standin", typeof(ObjectDB).GetMethod("Awake", AnyInstance), dbPostfix, 700);
            PatchPostfix("ItemManager-standin", typeof(ObjectDB).GetMethod("CopyOtherDB", AnyInstance), dbPostfix, 700);
            PatchPostfix("ItemManager-standin", typeof(ZNetScene).GetMethod("Awake", AnyInstance), typeof(PrefabManager).GetMethod(nameof(ZNetSceneAwakePostfix)), 700);
            MethodInfo setLanguage = typeof(Localization).GetMethod("SetLanguage", AnyInstance);
            if (setLanguage != null)
            {
                PatchPostfix("ItemManager-standin", setLanguage, typeof(LocalizeKey).GetMethod(nameof(LocalizeKey.ApplyAll)), 700);
            }
        }

        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Adds a Harmony postfix (priority as Harmony counts it: higher runs first).
        public static void PatchPostfix(string harmonyId, MethodBase original, MethodInfo postfix, int priority)
        {
            new Harmony(harmonyId).Patch(original, postfix: new HarmonyMethod(postfix) { priority = priority });
        }

        public static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            foreach (Item item in Item.RegisteredItems)
            {
                item.AddTo(__instance);
            }
            __instance.UpdateRegisters();
            LocalizeKey.ApplyAll();
        }

        public static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            foreach (Item item in Item.RegisteredItems)
            {
                item.AddTo(__instance);
            }
        }

        public static void AddToScene(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        public static CraftingStation FindCraftingStation(CraftingTable table)
        {
            // In this stub every table other than Cauldron gets the workbench, whereas ItemManager
            // looks up the station prefab that belongs to each table.
            string prefabName = table == CraftingTable.Cauldron ? "piece_cauldron" : "piece_workbench";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }
    }
}
