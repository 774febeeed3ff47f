// Stand-in for Jotunn, the modding library the plug-in is built on: its managers for pieces,
// prefabs and items, the custom entities and configs, the mod registry and its logger. Pieces
// a mod adds land on the named table and are found again by that mod's GUID.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) { s_log.LogInfo(data); }
        public static void LogWarning(object data) { s_log.LogWarning(data); }
        public static void LogError(object data) { s_log.LogError(data); }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;
        public bool GuessUsage { get; set; } = true;
    }

    public class PieceConfig
    {
        /// <summary>The table's name, or the name of the tool that holds it ("Hammer").</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
    }

    public class ItemConfig
    {
        private readonly List<RequirementConfig> m_requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get { return m_requirements.ToArray(); } }

        public void AddRequirement(string item, int amount, int amountPerLevel)
        {
            m_requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class CustomEntity
    {
        // The mod that made this entity: the plug-in class on the call stack, else the plug-in
        // whose assembly made the call.
        protected CustomEntity()
        {
            Assembly own = typeof(CustomEntity).Assembly;
            Assembly caller = null;
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                for (Type type = frame.GetMethod()?.DeclaringType; type != null; type = type.DeclaringType)
                {
                    BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                    if (plugin != null) { SourceMod = plugin; return; }
                    if (caller == null && type.Assembly != own) caller = type.Assembly;
                }
            }
            SourceMod = Chainloader.PluginInfos.Values.Where(p => p.Instance != null && p.Instance.GetType().Assembly == caller).Select(p => p.Metadata).FirstOrDefault();
        }

        public BepInPlugin SourceMod { get; }
    }

    public class CustomPrefab : CustomEntity
    {
        /// <summary>
        /// The fixReference argument is ignored here. In Jotunn it marks the prefab so that its
        /// mock references are replaced with the game's real objects, so in this stub a prefab
        /// built from mocks keeps its mocks.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomPiece : CustomEntity
    {
        /// <summary>
        /// As with CustomPrefab, fixReference is ignored here, so mock references on the piece
        /// prefab are never resolved to the game's objects as Jotunn would do.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            if (Piece != null && !string.IsNullOrEmpty(pieceConfig.Category))
            {
                Piece.m_category = PieceManager.Instance.AddPieceCategory(pieceConfig.Category);
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public class CustomPieceTable : CustomEntity
    {
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = config.CanRemovePieces;
        }

        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }
    }

    public class CustomItem : CustomEntity
    {
        /// <summary>
        /// The fixReference argument is ignored here, unlike Jotunn, so mock references on the item
        /// prefab, such as its requirements or station, are not resolved by the constructor.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        /// <summary>Made by ItemManager.AddItem from the config.</summary>
        public Recipe Recipe { get; internal set; }
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, PieceTable> m_tables = new Dictionary<string, PieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        internal IEnumerable<CustomPiece> Pieces { get { return m_pieces; } }

        /// <summary>One id per name: a vanilla category's own, else a new one past them.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && vanilla < Piece.PieceCategory.Max) return vanilla;
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = Piece.PieceCategory.Max + m_categories.Count;
                m_categories[name] = category;
            }
            return category;
        }

        public bool AddPieceTable(CustomPieceTable customTable)
        {
            string name = customTable.PieceTablePrefab.name;
            if (m_tables.ContainsKey(name)) return false;
            m_tables[name] = customTable.PieceTable;
            return true;
        }

        /// <summary>A custom table by name, else the table of the tool prefab with that name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (m_tables.TryGetValue(name, out PieceTable table)) return table;
            ItemDrop tool = PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>();
            return tool?.m_itemData?.m_shared?.m_buildPieces;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            if (table == null || customPiece.Piece == null)
            {
                Logger.LogWarning("Piece " + customPiece.PiecePrefab.name + " was not added: no piece table '" + customPiece.PieceTable + "' or no Piece.");
                return false;
            }
            table.m_pieces.Add(customPiece.PiecePrefab);
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        /// <summary>The host fires this once the mods' pieces are on their tables.</summary>
        public void InvokeOnPiecesRegistered() { OnPiecesRegistered?.Invoke(); }

        // Rebuilds each table's tabs from the categories its pieces are on, in category order.
        private void RefreshCategories()
        {
            foreach (PieceTable table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                List<Piece.PieceCategory> used = table.m_pieces
                    .Select(p => p != null ? p.GetComponent<Piece>() : null)
                    .Where(p => p != null && !p.m_repairPiece && !p.m_removePiece)
                    .Select(p => p.m_category).Distinct().OrderBy(c => c).ToList();
                table.m_categories.Clear();
                table.m_categoryLabels.Clear();
                foreach (Piece.PieceCategory category in used)
                {
                    table.m_categories.Add(category);
                    string label = m_categories.FirstOrDefault(pair => pair.Value == category).Key;
                    table.m_categoryLabels.Add(label ?? category.ToString());
                }
            }
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly List<CustomPrefab> m_prefabs = new List<CustomPrefab>();

        internal IEnumerable<CustomPrefab> Prefabs { get { return m_prefabs; } }

        /// <summary>A mod's prefab by name, else the game's: a top-level object of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            CustomPrefab custom = m_prefabs.FirstOrDefault(p => p.Prefab != null && p.Prefab.name == name);
            if (custom != null) return custom.Prefab;
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.transform.parent == null && go.name == name);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            // The clone here is a plain active top-level object. Jotunn instead parents its clones
            // under an inactive container, so they stay out of the running scene.
            GameObject clone = UnityEngine.Object.Instantiate(baseObject);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        // The prefab's source mod is found from the call stack, as for any custom entity.
        internal void AddPrefab(GameObject prefab) { m_prefabs.Add(new CustomPrefab(prefab, false)); }

        /// <summary>The host fires this once the game's prefabs are loaded.</summary>
        public void InvokeOnVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        public CustomItem GetItem(string name) { return m_items.FirstOrDefault(i => i.ItemPrefab.name == name); }

        /// <summary>Applies the config to the item's shared data and makes its recipe.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null || GetItem(customItem.ItemPrefab.name) != null) return false;
            ItemConfig config = customItem.Config;
            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
            GameObject station = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(config.CraftingStation);
            customItem.Recipe = new Recipe
            {
                name = "Recipe_" + customItem.ItemPrefab.name,
                m_item = customItem.ItemDrop,
                m_amount = config.Amount,
                m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null,
                m_minStationLevel = config.MinStationLevel,
                m_resources = config.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel
                }).ToArray()
            };
            m_items.Add(customItem);
            return true;
        }
    }
}

namespace Jotunn.Utils
{
    public static class ModRegistry
    {
        public static IEnumerable<CustomPiece> GetPieces(string modGuid)
        {
            return PieceManager.Instance.Pieces.Where(p => p.SourceMod != null && p.SourceMod.GUID == modGuid).ToList();
        }

        public static IEnumerable<CustomPrefab> GetPrefabs() { return PrefabManager.Instance.Prefabs.ToList(); }
    }
}
