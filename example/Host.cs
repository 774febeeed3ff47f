/*
 * Builds a small game session around the plug-ins and then drives it. Start sets the config folder
 * and builds the start menu. It then builds the vanilla items, pieces and hammer, puts the plug-in
 * types on one manager object, and fires Jotunn's prefab and piece events. Frame and Run advance
 * the engine in fixed FrameSeconds steps. EnterWorld replaces the menu with the main scene and a
 * local player, which Equip depends on, and Stop destroys the manager object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyvaTra.Example
{
    /// <summary>
    /// The host's part around the plug-in, as BepInEx and the game play it: the main menu and
    /// the vanilla prefabs, the plug-ins loaded as the chainloader loads them, Jotunn's events,
    /// the frames, and a world with a local player to enter.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Fixed step per frame, so thirty frames make one simulated second.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;

        private GameObject m_manager;
        private GameObject m_menu;

        public GameObject Hammer { get; private set; }
        public PieceTable HammerTable { get; private set; }

        /// <summary>Config files go under folder/BepInEx/config.</summary>
        public static Host Start(string folder, IEnumerable<Type> pluginTypes)
        {
            // This must be set before Chainloader.Start, because each plug-in's BaseUnityPlugin
            // constructor reads Paths.ConfigPath to place its .cfg file there.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            var host = new Host();
            host.ShowMainMenu();
            host.MakeVanillaPrefabs();
            // The menu and the vanilla prefabs are built first, so they already exist when the
            // plug-ins are added. The returned manager object is kept for Stop.
            host.m_manager = Chainloader.Start(pluginTypes);
            // Both events fire only after every plug-in is on the manager object, so handlers the
            // plug-ins registered while being added receive them.
            PrefabManager.Instance.InvokeOnVanillaPrefabsAvailable();
            PieceManager.Instance.InvokeOnPiecesRegistered();
            return host;
        }

        public void Frame() { EngineLoop.Step(FrameSeconds); }

        public void Run(float seconds)
        {
            // Counts in float steps, so Run(1f) gives about 30 frames, possibly one more from
            // rounding in t. Zero or negative seconds give no frame.
            for (float t = 0f; t < seconds; t += FrameSeconds) Frame();
        }

        /// <summary>Ends the plug-ins as the game's exit does: their object is destroyed.</summary>
        public void Stop() { UnityEngine.Object.Destroy(m_manager); }

        // The start scene: the menu canvas, its main menu and the version label.
        private void ShowMainMenu()
        {
            SceneManager.LoadScene("start");
            m_menu = new GameObject("GuiRoot");
            m_menu.AddComponent<Canvas>();
            var mainMenu = new GameObject("MainMenu");
            mainMenu.transform.SetParent(m_menu.transform, false);
            var label = new GameObject("Version");
            label.transform.SetParent(mainMenu.transform, false);
            var startupObject = new GameObject("FejdStartup");
            startupObject.transform.SetParent(m_menu.transform, false);
            FejdStartup startup = startupObject.AddComponent<FejdStartup>();
            startup.m_mainMenu = mainMenu;
            startup.m_versionLabel = label.AddComponent<TextMeshProUGUI>();
            // The version label is given a font asset named Norse, so its font is not null.
            startup.m_versionLabel.font = new TMP_FontAsset { name = "Norse" };
        }

        /// <summary>Loads a world: the menu goes, the network root and the local player come.</summary>
        public Player EnterWorld()
        {
            // Destroying the menu root also removes the FejdStartup and MainMenu objects beneath
            // it.
            UnityEngine.Object.Destroy(m_menu);
            SceneManager.LoadScene("main");
            new GameObject("_NetworkRoot").AddComponent<ZNet>();
            new GameObject("Main Camera").AddComponent<GameCamera>();
            var playerObject = new GameObject("Player");
            // Player does not set m_localPlayer itself, so it is set here. Equip reads the player
            // from there, and Player.OnDestroy clears it again.
            Player.m_localPlayer = playerObject.AddComponent<Player>();
            playerObject.AddComponent<PlayerController>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(playerObject.transform, false);
            // Equip parents held tools under this VisEquipment child.
            visual.AddComponent<VisEquipment>();
            return Player.m_localPlayer;
        }

        /// <summary>Takes up a tool: the player enters its place mode and holds a copy of it.</summary>
        public GameObject Equip(GameObject tool)
        {
            // EnterWorld must have run first; otherwise the local player is null and this method
            // throws.
            Player player = Player.m_localPlayer;
            GameObject held = UnityEngine.Object.Instantiate(tool);
            held.transform.SetParent(player.GetComponentInChildren<VisEquipment>().transform, false);
            // Place mode takes the piece table from the original tool, not from the copy. For the
            // hammer this is HammerTable itself.
            player.SetPlaceMode(tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            return held;
        }

        private void MakeVanillaPrefabs()
        {
            Localization.instance.AddWord("item_hammer", "Hammer");
            Localization.instance.AddWord("item_wood", "Wood");
            Localization.instance.AddWord("item_finewood", "Fine Wood");
            Localization.instance.AddWord("item_stone", "Stone");
            Localization.instance.AddWord("piece_woodwall", "Wood wall");
            Localization.instance.AddWord("piece_workbench", "Workbench");
            Localization.instance.AddWord("piece_repair", "Repair");
            // Only Wood is kept, because the wall's requirement refers to it. Requirements are
            // matched by the item's shared $ name.
            ItemDrop wood = Item("Wood", "$item_wood");
            Item("FineWood", "$item_finewood");
            Item("Stone", "$item_stone");
            new GameObject(Jotunn.Configs.CraftingStations.Workbench).AddComponent<CraftingStation>().m_name = "$piece_workbench";

            // m_categories stays empty, so the SetCategory call inside SetPlaceMode changes
            // nothing until a category is added.
            HammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            HammerTable.m_skill = Skills.SkillType.WoodCutting;
            Piece repair = new GameObject("piece_repair").AddComponent<Piece>();
            repair.m_name = "$piece_repair";
            repair.m_repairPiece = true;
            Piece wall = new GameObject("woodwall").AddComponent<Piece>();
            wall.m_name = "$piece_woodwall";
            wall.m_category = Piece.PieceCategory.BuildingWorkbench;
            // A wall costs 2 Wood. A player holding fewer than 2 of "$item_wood" fails
            // HaveRequirements in every mode except IsKnown.
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            HammerTable.m_pieces.Add(repair.gameObject);
            HammerTable.m_pieces.Add(wall.gameObject);

            ItemDrop hammer = Item("Hammer", "$item_hammer");
            // Equip later passes this link from the hammer's shared data to SetPlaceMode.
            hammer.m_itemData.m_shared.m_buildPieces = HammerTable;
            var attach = new GameObject("attach");
            attach.transform.SetParent(hammer.transform, false);
            attach.layer = 8;
            attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "hammer_mesh" };
            attach.AddComponent<MeshRenderer>();
            Hammer = hammer.gameObject;
        }

        /// <summary>
        /// Each item gets a new GameObject named after the prefab, with the localization token as
        /// its shared name.
        /// </summary>
        private static ItemDrop Item(string prefabName, string itemName)
        {
            ItemDrop item = new GameObject(prefabName).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = itemName;
            return item;
        }
    }
}
