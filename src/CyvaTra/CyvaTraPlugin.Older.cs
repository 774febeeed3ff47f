/*
 * Registers a BepInEx plugin for Valheim that binds its settings and, once Jotunn reports its
 * pieces registered, moves every piece owned by a fixed list of mod GUIDs into one shared Hammer
 * build category. Awake binds all config entries and subscribes to the registration event. When
 * enabled, it can also start the web hub and attach the hall board with its Harmony patches.
 * OnPiecesRegistered only resets state and opens a 60-second window, and all routing happens later
 * in Update. During that window, Update calls ReorganizePieces once a second. After a local player
 * appears, it also runs up to three extra reorganize-and-refresh passes two seconds apart.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CyvaTra
{
    /// <summary>
    /// The hard dependency makes BepInEx skip loading this plugin when Jotunn is absent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class CyvaTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGUID is also the prefix of the Harmony id created in Awake.
        /// </summary>
        public const string PluginGUID = "com.cyvatra.cyvatra";
        public const string PluginName = "CyvaTra";
        public const string PluginVersion = "1.4.3";

        /// <summary>
        /// These entries are static so code outside this class can read them. Awake binds every one
        /// of them before it checks Enabled, so they are non-null even when the plugin is switched
        /// off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> CategoryName;
        internal static ConfigEntry<bool> UnlockByDefault;
        internal static ConfigEntry<bool> ExclusiveCategory;
        internal static ConfigEntry<bool> EnableWebHub;
        internal static ConfigEntry<int> WebPort;

        // ELVOTIA board: Sea Route, TradeWind, Blue Collar, and Pebble in one window.
        internal static ConfigEntry<bool> EnableHall;
        internal static ConfigEntry<KeyboardShortcut> HallKey;
        internal static ConfigEntry<int> HallFontPercent;

        internal static ConfigEntry<bool> ShowMainMenuLogo;
        internal static ConfigEntry<bool> ShowActiveModList;
        internal static ConfigEntry<bool> ShowModVersions;
        internal static ConfigEntry<bool> IncludeHubInList;
        internal static ConfigEntry<bool> ShowModListBackground;
        internal static ConfigEntry<int> MaxItemsPerColumn;
        internal static ConfigEntry<int> MainMenuLogoSize;
        internal static ConfigEntry<int> MainMenuLogoRightMargin;
        internal static ConfigEntry<int> MainMenuLogoTopMargin;
        internal static ConfigEntry<int> MainMenuLogoOpacity;
        internal static ConfigEntry<int> ModListFontSize;
        internal static ConfigEntry<int> ModListColumnWidth;

        /// <summary>
        /// Awake assigns this from the plugin's Logger, but the messages in this class go through
        /// Jotunn.Logger.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Holds the piece total from the most recent ReorganizePieces pass and is overwritten on
        /// every successful pass, including with zero.
        /// </summary>
        internal static int RoutedPieceCount;

        /// <summary>
        /// Awake replaces this default with CategoryName.Value only when Enabled is true.
        /// ReorganizePieces reads CategoryName directly instead.
        /// </summary>
        internal static string ActiveCategory = "ELVOTIA";

        // GUIDs of the ELVOTIA mods whose pieces are routed into the shared category.
        private static readonly string[] ModGuids = {
            "com.harpoonlooter.harpoonlooter",
            "com.harvestturrets.harvestturrets",
            "com.seatapult.seatapult",
            "com.safeharbor.safeharbor",
            "com.tradewind.tradewind",
            "com.bluecollartrolls.bluecollartrolls",
            "com.harpoonlongboat.harpoonlongboat",
            "com.storagesign.storagesign",
            "com.elvotia.qol",
            "com.vikingvault.vikingvault",
            "com.elvotia.freyjasfeeder",
            "com.elvotia.pebble",
            "com.elvotia.salvagestation",
            "com.elvotia.transporter",
            "com.elvotia.skald",
            "com.elvotia.dvergarskytram",
            "com.elvotia.ransnet",
            "com.elvotia.dockfortress",
            "com.elvotia.odinseye",
            "com.elvotia.skyherd",
            "com.elvotia.ymirsmarrow",
            "com.elvotia.chucknorse",
            "com.elvotia.landdrakkar",
            "com.elvotia.dropcrate",
            "com.elvotia.raiders",
            "com.elvotia.hoardgoblin",
        };

        /// <summary>
        /// Stays null unless the hall branch in Awake ran, which is why OnDestroy checks it before
        /// unpatching.
        /// </summary>
        private Harmony m_harmony;

        // Retry window after the pieces are registered, to catch late additions.
        private float m_retryWindow;
        /// <summary>
        /// Counts down to the next poll. OnPiecesRegistered zeroes it, so the first pass runs on
        /// the next Update.
        /// </summary>
        private float m_retryTimer;

        // The local player's GameObject is replaced across zone transitions (loading
        // screens), which destroys any vanilla category tabs built from the first
        // pass. We detect a new player instance and re-fire RefreshCategories a few
        // times so the ELVOTIA tab is rebuilt even when OnPiecesRegistered fired too
        // early (no player, so vanilla could not populate categories yet).
        private bool m_sawSpawn;
        /// <summary>
        /// Remaining extra refresh passes for the current spawn burst.
        /// </summary>
        private int m_refreshCount;
        /// <summary>
        /// Seconds until the next pass of the spawn burst.
        /// </summary>
        private float m_refreshCooldown;

        /// <summary>
        /// With Enabled off, Awake still writes every setting to the config file but subscribes to
        /// nothing, starts no hub and adds no hall board.
        /// </summary>
        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Master switch for CyvaTra.");
            CategoryName = Config.Bind("General", "CategoryName", "ELVOTIA",
                "Name of the shared Hammer build category.");
            UnlockByDefault = Config.Bind("General", "UnlockByDefault", true,
                "Clear any crafting-station requirement so ELVOTIA pieces are always buildable.");
            ExclusiveCategory = Config.Bind("General", "ExclusiveCategory", false,
                "When true, remove pieces from their vanilla tag (Misc/Furniture) so they only appear under the ELVOTIA category.");
            EnableWebHub = Config.Bind("General", "EnableWebHub", true,
                "Serve the parent web hub on localhost.");
            WebPort = Config.Bind("General", "WebPort", 8782,
                "TCP port for the ELVOTIA hub (http://127.0.0.1:<port>/).");

            EnableHall = Config.Bind("Hall", "EnableHall", true,
                "Open Sea Route, TradeWind, Blue Collar, and Pebble bounties in one board. "
                + "It covers 80% of the screen, and the header can shrink it to the left 30% or drag it.");
            // The default shortcut is T held with Left Alt.
            HallKey = Config.Bind("Hall", "HallKey", new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt),
                "Opens and closes the ELVOTIA board. Sea Route and TradeWind stop using this key while the board is on.");
            // The range keeps the percent between 80 and 160.
            HallFontPercent = Config.Bind("Hall", "FontPercent", 100,
                new ConfigDescription(
                    "Text size on the ELVOTIA board, as a percent of normal. The A- and A+ buttons on the board change this.",
                    new AcceptableValueRange<int>(80, 160)));

            ShowMainMenuLogo = Config.Bind("MainMenu", "ShowLogo", true,
                "Show the ELVOTIA logo on the Valheim main menu.");
            ShowActiveModList = Config.Bind("MainMenu", "ShowActiveModList", true,
                "Show the list of active ELVOTIA mods loaded on the main menu.");
            ShowModVersions = Config.Bind("MainMenu", "ShowModVersions", true,
                "Show version numbers in the active ELVOTIA mods list.");
            IncludeHubInList = Config.Bind("MainMenu", "IncludeHubInList", false,
                "Include CyvaTra itself in the active ELVOTIA mods list count and items.");
            ShowModListBackground = Config.Bind("MainMenu", "ShowModListBackground", true,
                "Show a subtle dark backing panel behind the active mod list for readability.");
            MaxItemsPerColumn = Config.Bind("MainMenu", "MaxItemsPerColumn", 18,
                new ConfigDescription(
                    "Max mods per column before wrapping to an additional column.",
                    new AcceptableValueRange<int>(10, 30)));
            MainMenuLogoSize = Config.Bind("MainMenu", "LogoSize", 200,
                new ConfigDescription(
                    "Logo width and height in pixels.",
                    new AcceptableValueRange<int>(64, 512)));
            MainMenuLogoRightMargin = Config.Bind("MainMenu", "LogoRightMargin", 32,
                new ConfigDescription(
                    "Distance in pixels from the right edge.",
                    new AcceptableValueRange<int>(0, 1000)));
            MainMenuLogoTopMargin = Config.Bind("MainMenu", "LogoTopMargin", 24,
                new ConfigDescription(
                    "Distance in pixels from the top edge.",
                    new AcceptableValueRange<int>(0, 1000)));
            MainMenuLogoOpacity = Config.Bind("MainMenu", "LogoOpacity", 255,
                new ConfigDescription(
                    "Logo opacity from 0 to 255.",
                    new AcceptableValueRange<int>(0, 255)));
            ModListFontSize = Config.Bind("MainMenu", "ModListFontSize", 13,
                new ConfigDescription(
                    "Font size for the active ELVOTIA mods list.",
                    new AcceptableValueRange<int>(8, 24)));
            ModListColumnWidth = Config.Bind("MainMenu", "ModListColumnWidth", 280,
                new ConfigDescription(
                    "Width in pixels for each column in the active ELVOTIA mods list.",
                    new AcceptableValueRange<int>(180, 500)));

            Log = Logger;

            // Returning here leaves ActiveCategory at its default and the retry window at zero, so
            // Update only ticks the main menu logo.
            if (!Enabled.Value)
            {
                return;
            }

            ActiveCategory = CategoryName.Value;

            // Pieces are routed once Jotunn reports them registered, not here.
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            if (EnableWebHub.Value)
            {
                HubWeb.Start();
            }

            // The GetComponent check stops a second HallBoard from being added. The Harmony
            // patches are applied only in this branch.
            if (EnableHall.Value && GetComponent<HallBoard>() == null)
            {
                gameObject.AddComponent<HallBoard>();

                m_harmony = new Harmony("com.cyvatra.cyvatra.hall");
                // Patches only the methods declared on HallInput, not every patch class in the
                // assembly.
                m_harmony.PatchAll(typeof(HallInput));
            }
        }

        private void OnDestroy()
        {
            // HubWeb.Stop is called whether or not EnableWebHub started it.
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            HubWeb.Stop();

            if (m_harmony != null)
            {
                m_harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Resets every piece of routing state and opens a 60-second window. Setting
        /// m_lastRoutedCount to -1 makes the first pass log and refresh even if it routes the same
        /// count as before.
        /// </summary>
        private void OnPiecesRegistered()
        {
            m_retryWindow = 60f;
            m_retryTimer = 0f;
            m_sawSpawn = false;
            m_refreshCount = 0;
            m_refreshCooldown = 0f;
            m_lastRoutedCount = -1;
        }

        private void Update()
        {
            // Runs on every frame, including when Enabled is false or the retry window is closed.
            MainMenuLogo.Tick();

            // While the window is closed, neither the polling nor the spawn burst below runs.
            if (m_retryWindow <= 0f)
            {
                return;
            }

            m_retryWindow -= Time.deltaTime;
            m_retryTimer -= Time.deltaTime;

            // Poll every second until the window closes. Reorganizing is idempotent.
            if (m_retryTimer <= 0f)
            {
                // At 60 frames per second this fires about every 60 frames, giving roughly 60
                // passes over the window.
                m_retryTimer = 1f;
                ReorganizePieces();
            }

            // The local player is replaced on every zone transition. Whenever one spawns,
            // re-fire a few RefreshCategories, since the vanilla category tabs were built
            // for the old instance and destroyed with it. Cheap, bounded, and it lets the
            // ELVOTIA tab exist even when OnPiecesRegistered fired before the player loaded.
            if (Player.m_localPlayer != null)
            {
                // The burst starts the first time a local player is seen after OnPiecesRegistered
                // cleared m_sawSpawn. The flag then stays true until the next registration event.
                if (!m_sawSpawn)
                {
                    m_sawSpawn = true;
                    m_refreshCount = 3;
                    // A zero cooldown makes the first burst pass run on this same frame. The later
                    // ones follow about 2 and 4 seconds after it.
                    m_refreshCooldown = 0f;
                }

                if (m_refreshCount > 0)
                {
                    m_refreshCooldown -= Time.deltaTime;
                    if (m_refreshCooldown <= 0f)
                    {
                        m_refreshCooldown = 2f;
                        m_refreshCount--;
                        // ReorganizePieces may already call RefreshCategories when the count
                        // changed, so this frame can refresh twice.
                        ReorganizePieces();
                        RefreshCategories();
                    }
                }
            }
        }

        /// <summary>
        /// The sentinel -1 can never equal a real total, so the first pass after a reset always
        /// reports.
        /// </summary>
        private int m_lastRoutedCount = -1;

        /// <summary>
        /// Walks ModGuids in order and reassigns each registered piece from ModRegistry to the
        /// shared category. It optionally clears usage and the crafting station, then logs and
        /// refreshes only when the total differs from the last pass. Any exception is logged as a
        /// warning and retried on the next poll.
        /// </summary>
        private void ReorganizePieces()
        {
            if (!Enabled.Value)
            {
                return;
            }

            try
            {
                string catName = CategoryName.Value;
                // AddPieceCategory is idempotent: the first caller creates the category,
                // every later caller gets the same instance back, whatever their order.
                Piece.PieceCategory category =
                    PieceManager.Instance.AddPieceCategory("Hammer", catName);

                int total = 0;
                StringBuilder breakdown = new StringBuilder();

                foreach (string guid in ModGuids)
                {
                    int per = 0;
                    foreach (CustomPiece cp in ModRegistry.GetPieces(guid))
                    {
                        // Null entries and entries without a Piece are skipped and left out of
                        // both counts.
                        Piece piece = cp == null ? null : cp.Piece;
                        if (piece == null)
                        {
                            continue;
                        }

                        piece.m_category = category;

                        if (ExclusiveCategory.Value)
                        {
                            // This runs only while ExclusiveCategory is on. Nothing here restores
                            // the previous value if the option is later turned off.
                            piece.m_usage = 0;
                        }
                        if (UnlockByDefault.Value)
                        {
                            // Like m_usage above, the cleared station is not put back when
                            // UnlockByDefault is later disabled.
                            piece.m_craftingStation = null;
                        }

                        total++;
                        per++;
                    }

                    if (breakdown.Length > 0)
                    {
                        breakdown.Append(", ");
                    }
                    // Every GUID appears even with zero pieces, for example "com.elvotia.pebble=3,
                    // com.elvotia.raiders=0".
                    breakdown.Append(guid).Append("=").Append(per);
                }

                RoutedPieceCount = total;

                // If successive passes route 12, 12 and 15 pieces, only the first and third log
                // and refresh.
                if (total != m_lastRoutedCount)
                {
                    m_lastRoutedCount = total;
                    Jotunn.Logger.LogInfo("CyvaTra: routed " + total + " pieces into '" + catName +
                        "' (id=" + (int)category + "). " + breakdown);
                    RefreshCategories();
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("CyvaTra: piece reorganization failed: " + ex);
            }
        }

        // Invokes PieceManager's category refresh so the new tab appears without
        // waiting for the next Hammer open.
        private static void RefreshCategories()
        {
            // Looks the method up by reflection on every call. If it is not found, the call
            // silently does nothing. A thrown exception is logged with its message only, not the
            // stack.
            try
            {
                // PieceManager.RefreshCategories is private; expose it for this call.
                MethodInfo refresh = typeof(PieceManager).GetMethod(
                    "RefreshCategories", BindingFlags.NonPublic | BindingFlags.Instance);
                if (refresh != null)
                {
                    refresh.Invoke(PieceManager.Instance, null);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("CyvaTra: could not refresh piece categories: " + ex.Message);
            }
        }
    }
}
