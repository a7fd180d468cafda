// Stand-in for PieceManager's BuildPiece (a build piece from an asset bundle, its texts, cost, category, tool and station); a small replacement written from the plug-in's callers, not the real library.
using System;
using System.Collections.Generic;
using System.Reflection;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
    public class BuildPiece
    {
        public static readonly List<BuildPiece> RegisteredPieces = new List<BuildPiece>();
        private static bool _patched;

        /// <summary>
        /// Nothing in this stub reads this flag or creates configuration entries, unlike
        /// PieceManager, which makes configuration entries for a piece's settings while it is true.
        /// </summary>
        public static bool ConfigurationEnabled = true;

        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            AssetBundle bundle = PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName);
            Prefab = bundle != null ? bundle.LoadAsset<GameObject>(prefabName) : null;
            if (Prefab == null)
            {
                System.Console.WriteLine("[Warning:PieceManager] The prefab '" + prefabName + "' is not in the asset bundle.");
            }
            string baseKey = "piece_" + prefabName.Replace(" ", "_").ToLowerInvariant();
            Name = new LocalizeKey(() => Piece?.m_name, token => SetPiece(p => p.m_name = token), baseKey);
            Description = new LocalizeKey(() => Piece?.m_description, token => SetPiece(p => p.m_description = token), baseKey + "_description");
            RequiredItems = new RequiredItemList(Refresh);
            Category = new BuildingPieceCategory(Refresh);
            Tool = new PieceTool(Refresh);
            Crafting = new CraftingStationList(Refresh);
            RegisteredPieces.Add(this);
            Patch();
            Refresh();
        }

        // A change made after the game woke up reaches it at once.
        private void Refresh()
        {
            if (ZNetScene.instance != null)
            {
                AddTo(ZNetScene.instance);
            }
            if (ObjectDB.instance != null)
            {
                AddTo(ObjectDB.instance);
            }
        }

        public GameObject Prefab { get; }

        public LocalizeKey Name { get; }

        public LocalizeKey Description { get; }

        public RequiredItemList RequiredItems { get; }

        public BuildingPieceCategory Category { get; }

        public PieceTool Tool { get; }

        public CraftingStationList Crafting { get; }

        /// <summary>
        /// AdminOnly and NoConfig are stored but never read in this stub, whereas PieceManager
        /// hides admin-only pieces from other players and makes no configuration for NoConfig
        /// pieces.
        /// </summary>
        public SpecialProperties SpecialProperties { get; set; } = new SpecialProperties();

        private Piece Piece => Prefab != null ? Prefab.GetComponent<Piece>() : null;

        // The game would render an icon here; the stand-in draws nothing.
        public void Snapshot(float lightIntensity = 1.3f)
        {
        }

        private void SetPiece(Action<Piece> set)
        {
            Piece piece = Piece;
            if (piece != null)
            {
                set(piece);
            }
        }

        // Fills the Piece from the settings and registers the prefab with the scene.
        public void AddTo(ZNetScene scene)
        {
            if (Prefab == null)
            {
                return;
            }
            ItemManager.PrefabManager.AddToScene(scene, Prefab);
            ApplyPieceSettings();
        }

        // Adds the piece to each tool's piece table.
        public void AddTo(ObjectDB db)
        {
            if (Prefab == null)
            {
                return;
            }
            ApplyPieceSettings();
            foreach (string toolName in Tool.Tools)
            {
                PieceTable table = db.GetItemPrefab(toolName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null)
                {
                    System.Console.WriteLine("[Warning:PieceManager] The tool '" + toolName + "' has no piece table.");
                    continue;
                }
                if (!table.m_pieces.Contains(Prefab))
                {
                    table.m_pieces.Add(Prefab);
                }
            }
        }

        private void ApplyPieceSettings()
        {
            Piece piece = Piece;
            if (piece == null)
            {
                return;
            }
            if (Category.Category.HasValue)
            {
                piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), Category.Category.Value.ToString());
            }
            if (Crafting.Table.HasValue)
            {
                GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(StationPrefabName(Crafting.Table.Value)) : null;
                piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            }
            var resources = new List<Piece.Requirement>();
            foreach (RequiredItemList.Requirement requirement in RequiredItems.Requirements)
            {
                ItemDrop resource = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(requirement.ItemName)?.GetComponent<ItemDrop>() : null;
                if (resource == null)
                {
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = resource, m_amount = requirement.Amount, m_recover = requirement.Recover });
            }
            piece.m_resources = resources.ToArray();
        }

        private static string StationPrefabName(CraftingTable table) => table == CraftingTable.Workbench ? "piece_workbench" : table.ToString();

        private static void Patch()
        {
            if (_patched)
            {
                return;
            }
            _patched = true;
            const BindingFlags anyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            PrefabManager.PatchPostfix("PieceManager-standin", typeof(ZNetScene).GetMethod("Awake", anyInstance), typeof(BuildPiece).GetMethod(nameof(ZNetSceneAwakePostfix)), 700);
            PrefabManager.PatchPostfix("PieceManager-standin", typeof(ObjectDB).GetMethod("Awake", anyInstance), typeof(BuildPiece).GetMethod(nameof(ObjectDBAwakePostfix)), 600);
        }

        public static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            foreach (BuildPiece piece in RegisteredPieces)
            {
                piece.AddTo(__instance);
            }
        }

        public static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            foreach (BuildPiece piece in RegisteredPieces)
            {
                piece.AddTo(__instance);
            }
            LocalizeKey.ApplyAll();
        }
    }

    public class RequiredItemList
    {
        private readonly Action _changed;

        public RequiredItemList(Action changed)
        {
            _changed = changed;
        }

        public readonly List<Requirement> Requirements = new List<Requirement>();

        public void Add(string itemName, int amount, bool recover)
        {
            Requirements.Add(new Requirement { ItemName = itemName, Amount = amount, Recover = recover });
            _changed();
        }

        public class Requirement
        {
            public string ItemName;
            public int Amount;
            public bool Recover;
        }
    }

    public class BuildingPieceCategory
    {
        private readonly Action _changed;

        public BuildingPieceCategory(Action changed)
        {
            _changed = changed;
        }

        public BuildPieceCategory? Category;

        public void Set(BuildPieceCategory category)
        {
            Category = category;
            _changed();
        }
    }

    public class PieceTool
    {
        private readonly Action _changed;

        public PieceTool(Action changed)
        {
            _changed = changed;
        }

        public readonly List<string> Tools = new List<string>();

        public void Add(string tool)
        {
            Tools.Add(tool);
            _changed();
        }
    }

    public class CraftingStationList
    {
        private readonly Action _changed;

        public CraftingStationList(Action changed)
        {
            _changed = changed;
        }

        public CraftingTable? Table;

        public void Set(CraftingTable table)
        {
            Table = table;
            _changed();
        }
    }

    public class SpecialProperties
    {
        public bool AdminOnly;
        public bool NoConfig;
    }

    public enum BuildPieceCategory
    {
        Furniture
    }

    public enum CraftingTable
    {
        Workbench
    }
}
