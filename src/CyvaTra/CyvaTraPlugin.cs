/*
 * Moves the build pieces of a fixed list of mods into one shared Hammer build category, after
 * binding the plugin's settings, starting the web hub and applying the Harmony patches. Each
 * Jotunn pieces-registered event opens a 60-second window. During that window Update runs
 * ReorganizePieces once a second, and once a local player exists it also forces three category
 * refreshes two seconds apart. ReorganizePieces sets each piece's category and, depending on
 * config, clears its usage or crafting station. It hands every piece to ELVOTIAHammer, then logs
 * and refreshes only when the routed total changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CyvaTra
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class CyvaTraPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.cyvatra.cyvatra";
        public const string PluginName = "CyvaTra";
        public const string PluginVersion = "1.5.4";

        /// <summary>
        /// These are static, so the patches and other classes can read the settings; each stays
        /// null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> CategoryName;
        internal static ConfigEntry<bool> UnlockByDefault;
        internal static ConfigEntry<bool> ExclusiveCategory;
        internal static ConfigEntry<bool> EnableElvotiaHammer;
        internal static ConfigEntry<bool> EnableWebHub;
        internal static ConfigEntry<int> WebPort;
        internal static ConfigEntry<bool> EnableHall;
        internal static ConfigEntry<KeyboardShortcut> HallKey;
        internal static ConfigEntry<int> HallFontPercent;
        internal static ConfigEntry<bool> ShowMainMenuLogo;
        internal static ConfigEntry<bool> ShowActiveModList;
        internal static ConfigEntry<bool> ShowModVersions;
        internal static ConfigEntry<string> PackageApiUrl;
        internal static ConfigEntry<bool> IncludeHubInList;
        internal static ConfigEntry<bool> ShowModListBackground;
        internal static ConfigEntry<int> ModListColumns;
        internal static ConfigEntry<int> MaxItemsPerColumn;
        internal static ConfigEntry<int> MainMenuLogoSize;
        internal static ConfigEntry<int> MainMenuLogoRightMargin;
        internal static ConfigEntry<int> MainMenuLogoTopMargin;
        internal static ConfigEntry<int> MainMenuLogoOpacity;
        internal static ConfigEntry<int> ModListFontSize;
        internal static ConfigEntry<int> ModListColumnWidth;
        internal static ConfigEntry<int> ModListLineSpacing;

        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the total from the last pass that finished: listed-mod pieces plus hammer-only
        /// strays. A pass that throws leaves the previous value.
        /// </summary>
        internal static int RoutedPieceCount;
        /// <summary>
        /// Replaced by the configured name in Awake only when Enabled is true; later edits to
        /// CategoryName do not update it.
        /// </summary>
        internal static string ActiveCategory = "ELVOTIA";

        // Mods whose pieces are routed into the shared category.
        private static readonly string[] ModGuids = new string[]
        {
            "com.harpoonlooter.harpoonlooter", "com.harvestturrets.harvestturrets", "com.seatapult.seatapult",
            "com.safeharbor.safeharbor", "com.tradewind.tradewind", "com.bluecollartrolls.bluecollartrolls",
            "com.harpoonlongboat.harpoonlongboat", "com.storagesign.storagesign", "com.elvotia.qol",
            "com.vikingvault.vikingvault", "com.elvotia.freyjasfeeder", "com.elvotia.pebble", "com.elvotia.salvagestation",
            "com.elvotia.transporter", "com.elvotia.skald", "com.elvotia.dvergarskytram", "com.elvotia.smidrworks",
            "com.elvotia.ransnet", "com.elvotia.dockfortress", "com.elvotia.odinseye", "com.elvotia.skyherd",
            "com.elvotia.ymirsmarrow", "com.elvotia.chucknorse", "com.elvotia.landdrakkar", "com.elvotia.dropcrate",
            "com.elvotia.raiders", "com.elvotia.hoardgoblin", "com.elvotia.brasseye",
            "com.elvotia.trophyspike", "com.elvotia.torgue", "com.elvotia.vending", "com.elvotia.underdome"
        };

        private Harmony m_harmony;
        /// <summary>
        /// Seconds left in the reorganize window. At zero or below, Update skips all retry and
        /// refresh work.
        /// </summary>
        private float m_retryWindow;
        /// <summary>
        /// Counts down to the next once-a-second ReorganizePieces pass.
        /// </summary>
        private float m_retryTimer;
        /// <summary>
        /// Set on the first frame of a window that has a local player, and reset only by
        /// OnPiecesRegistered.
        /// </summary>
        private bool m_sawSpawn;
        private int m_refreshCount;
        private float m_refreshCooldown;
        /// <summary>
        /// Starts at -1 because a routed total is never negative, so the first pass of each window
        /// always logs and refreshes.
        /// </summary>
        private int m_lastRoutedCount = -1;

        private void Awake()
        {
            // Every entry is bound before the Enabled check, so all keys exist even when the
            // plugin is switched off.
            Enabled = Config.Bind("General", "Enabled", true, "Master switch for CyvaTra.");
            CategoryName = Config.Bind("General", "CategoryName", "ELVOTIA", "Name of the shared Hammer build category.");
            UnlockByDefault = Config.Bind("General", "UnlockByDefault", true, "Clear any crafting-station requirement so ELVOTIA pieces are always buildable.");
            ExclusiveCategory = Config.Bind("General", "ExclusiveCategory", false, "When true, remove pieces from their vanilla tag (Misc/Furniture) so they only appear under the ELVOTIA category.");
            EnableElvotiaHammer = Config.Bind("General", "EnableElvotiaHammer", true, "Add the ELVOTIA Hammer. It builds the same pieces as the ELVOTIA tab, with one category for each mod. Crafted at a workbench from 4 Wood and 2 Stone.");
            EnableWebHub = Config.Bind("General", "EnableWebHub", true, "Serve the parent web hub on localhost.");
            WebPort = Config.Bind("General", "WebPort", 8782, "TCP port for the ELVOTIA hub (http://127.0.0.1:<port>/).");
            EnableHall = Config.Bind("Hall", "EnableHall", true, "Open Sea Route, TradeWind, Blue Collar, and Pebble bounties in one board. It covers 80% of the screen, and the header can shrink it to the left 30% or drag it.");
            HallKey = Config.Bind("Hall", "HallKey", new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt), "Opens and closes the ELVOTIA board. Sea Route and TradeWind stop using this key while the board is on.");
            HallFontPercent = Config.Bind("Hall", "FontPercent", 100, new ConfigDescription("Text size on the ELVOTIA board, as a percent of normal. The A- and A+ buttons on the board change this.", new AcceptableValueRange<int>(80, 160)));
            ShowMainMenuLogo = Config.Bind("MainMenu", "ShowLogo", true, "Show the ELVOTIA logo on the Valheim main menu.");
            ShowActiveModList = Config.Bind("MainMenu", "ShowActiveModList", true, "Show the list of active ELVOTIA mods loaded on the main menu.");
            ShowModVersions = Config.Bind("MainMenu", "ShowModVersions", true, "Show a light beside each active mod: green when this build is the latest ELVOTIA package on Thunderstore, yellow when a newer one is published, gray when it is not published there. The list carries a key for those lights.");
            PackageApiUrl = Config.Bind("MainMenu", "PackageApiUrl", "https://thunderstore.io/api/experimental/package/ELVOTIA/", "Address of the package API the version lights ask. The package name and a slash are added to it.");
            IncludeHubInList = Config.Bind("MainMenu", "IncludeHubInList", false, "Include CyvaTra itself in the active ELVOTIA mods list count and items.");
            ShowModListBackground = Config.Bind("MainMenu", "ShowModListBackground", true, "Show a subtle dark backing panel behind the active mod list for readability.");
            ModListColumns = Config.Bind("MainMenu", "ModListColumns", 2, new ConfigDescription("Number of columns for the active ELVOTIA mods list.", new AcceptableValueRange<int>(1, 4)));
            MaxItemsPerColumn = Config.Bind("MainMenu", "MaxItemsPerColumn", 24, new ConfigDescription("Max mods per column before wrapping when column count is automatic.", new AcceptableValueRange<int>(10, 40)));
            MainMenuLogoSize = Config.Bind("MainMenu", "LogoSize", 200, new ConfigDescription("Logo width and height in pixels.", new AcceptableValueRange<int>(64, 512)));
            MainMenuLogoRightMargin = Config.Bind("MainMenu", "LogoRightMargin", 32, new ConfigDescription("Distance in pixels from the right edge.", new AcceptableValueRange<int>(0, 1000)));
            MainMenuLogoTopMargin = Config.Bind("MainMenu", "LogoTopMargin", 24, new ConfigDescription("Distance in pixels from the top edge.", new AcceptableValueRange<int>(0, 1000)));
            MainMenuLogoOpacity = Config.Bind("MainMenu", "LogoOpacity", 255, new ConfigDescription("Logo opacity from 0 to 255.", new AcceptableValueRange<int>(0, 255)));
            ModListFontSize = Config.Bind("MainMenu", "ModListFontSize", 13, new ConfigDescription("Font size for the active ELVOTIA mods list.", new AcceptableValueRange<int>(8, 24)));
            ModListColumnWidth = Config.Bind("MainMenu", "ModListColumnWidth", 290, new ConfigDescription("Width in pixels for each column in the active ELVOTIA mods list.", new AcceptableValueRange<int>(180, 500)));
            ModListLineSpacing = Config.Bind("MainMenu", "ModListLineSpacing", 20, new ConfigDescription("Extra line spacing percentage between items.", new AcceptableValueRange<int>(0, 100)));
            // Runs before the early return, like the Bind calls above it.
            ELVOTIAHammer.Bind(Config);
            Log = Logger;

            // When disabled, nothing subscribes and nothing is patched. Update still calls
            // DrainPose and Tick each frame, but m_retryWindow stays 0, so no reorganizing
            // happens.
            if (!Enabled.Value) { return; }

            ActiveCategory = CategoryName.Value;
            // Each registration event restarts the retry window through OnPiecesRegistered.
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;
            if (EnableElvotiaHammer.Value)
            {
                PrefabManager.OnVanillaPrefabsAvailable += ELVOTIAHammer.Register;
            }
            if (EnableWebHub.Value)
            {
                HubWeb.Start();
            }

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id.
            m_harmony = new Harmony(PluginGUID);
            m_harmony.PatchAll(typeof(ELVOTIAHammerPlacePatch));
            m_harmony.PatchAll(typeof(ELVOTIAHammerMenuPatch));
            // The GetComponent check keeps a second HallBoard off this object, and HallInput is
            // patched only when a board is added here.
            if (EnableHall.Value && GetComponent<HallBoard>() == null)
            {
                gameObject.AddComponent<HallBoard>();
                m_harmony.PatchAll(typeof(HallInput));
            }
        }

        private void OnDestroy()
        {
            // Removing handlers that were never added, as happens when disabled, is a no-op for C#
            // events. m_harmony is null in that case, hence the null-conditional call.
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            PrefabManager.OnVanillaPrefabsAvailable -= ELVOTIAHammer.Register;
            HubWeb.Stop();
            m_harmony?.UnpatchSelf();
        }

        private void OnPiecesRegistered()
        {
            // Restarts the whole schedule: 60 seconds of passes, a fresh spawn check, and a forced
            // log on the next pass.
            m_retryWindow = 60f;
            m_retryTimer = 0f;
            m_sawSpawn = false;
            m_refreshCount = 0;
            m_refreshCooldown = 0f;
            m_lastRoutedCount = -1;
        }

        private void Update()
        {
            ELVOTIAHammer.DrainPose();
            MainMenuLogo.Tick();

            // Once the window has run out, only DrainPose and Tick above still run each frame.
            if (m_retryWindow <= 0f) { return; }

            m_retryWindow -= Time.deltaTime;
            m_retryTimer -= Time.deltaTime;
            // m_retryTimer starts at 0, so the first pass runs on the first frame of a window,
            // then roughly every second, for about 60 passes in total.
            if (m_retryTimer <= 0f)
            {
                m_retryTimer = 1f;
                ReorganizePieces();
            }

            // The refresh phase needs a local player and happens only while the window is still
            // open.
            if (Player.m_localPlayer == null) { return; }

            // On the first frame with a player, three refreshes are queued. The cooldown of 0
            // makes the first run that same frame and the next two about 2 and 4 seconds later. If
            // a player appears at 59 seconds, the window closes after the first, and the other two
            // are dropped.
            if (!m_sawSpawn)
            {
                m_sawSpawn = true;
                m_refreshCount = 3;
                m_refreshCooldown = 0f;
            }
            if (m_refreshCount > 0)
            {
                m_refreshCooldown -= Time.deltaTime;
                if (m_refreshCooldown <= 0f)
                {
                    m_refreshCooldown = 2f;
                    m_refreshCount--;
                    // These refreshes run even when the routed total is unchanged, unlike the
                    // refresh inside ReorganizePieces, which fires only on a change.
                    ReorganizePieces();
                    RefreshCategories();
                }
            }
        }

        /// <summary>
        /// Safe to repeat: each pass sets the same fields again, and the total is recounted from
        /// zero.
        /// </summary>
        private void ReorganizePieces()
        {
            if (!Enabled.Value) { return; }

            try
            {
                string categoryName = CategoryName.Value;
                // The category is resolved by name on every pass, so a changed CategoryName is
                // picked up on the next pass.
                Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory(categoryName);
                int routed = 0;
                StringBuilder summary = new StringBuilder();

                foreach (string guid in ModGuids)
                {
                    int modCount = 0;
                    foreach (CustomPiece customPiece in ModRegistry.GetPieces(guid))
                    {
                        // Null entries, and entries without a Piece, are skipped and not counted.
                        Piece piece = customPiece == null ? null : customPiece.Piece;
                        if (piece == null) { continue; }

                        piece.m_category = category;
                        if (ExclusiveCategory.Value)
                        {
                            // The ExclusiveCategory description says this takes pieces off their
                            // vanilla tag.
                            piece.m_usage = 0;
                        }
                        if (UnlockByDefault.Value)
                        {
                            piece.m_craftingStation = null;
                        }
                        // Uses the registered prefab when there is one, and otherwise the piece's
                        // own GameObject.
                        GameObject prefab = customPiece.PiecePrefab != null ? customPiece.PiecePrefab : piece.gameObject;
                        ELVOTIAHammer.Adopt(guid, piece, prefab, category);
                        routed++;
                        modCount++;
                    }
                    // Builds a summary such as "com.a=3, com.b=0". A mod with no pieces still
                    // appears, with =0.
                    if (summary.Length > 0)
                    {
                        summary.Append(", ");
                    }
                    summary.Append(guid).Append("=").Append(modCount);
                }

                // Hammer-only pieces add to the total and appear after " | hammer-only=" in the
                // log line.
                int strays = ELVOTIAHammer.CollectStrays(category);
                if (strays > 0)
                {
                    routed += strays;
                    summary.Append(" | hammer-only=").Append(strays);
                }

                RoutedPieceCount = routed;
                // Logs and refreshes only when the total changes. Passes that route 10, 10 and 12
                // pieces log twice.
                if (routed != m_lastRoutedCount)
                {
                    m_lastRoutedCount = routed;
                    Jotunn.Logger.LogInfo("CyvaTra: routed " + routed + " pieces into '" + categoryName
                        + "' (id=" + (int)category + "). " + summary);
                    // Arrange is called only when ModView is on.
                    if (ELVOTIAHammer.ModView)
                    {
                        ELVOTIAHammer.Arrange();
                    }
                    RefreshCategories();
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("CyvaTra: piece reorganization failed: " + ex);
            }
        }

        /// <summary>
        /// Calls PieceManager's non-public RefreshCategories through reflection. If no such method
        /// is found, nothing happens and nothing is logged.
        /// </summary>
        private static void RefreshCategories()
        {
            try
            {
                MethodInfo method = typeof(PieceManager).GetMethod("RefreshCategories", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(PieceManager.Instance, null);
                }
            }
            catch (Exception ex)
            {
                // Errors thrown inside the invoked method arrive wrapped in
                // TargetInvocationException, so this Message is the wrapper's generic text.
                Jotunn.Logger.LogWarning("CyvaTra: could not refresh piece categories: " + ex.Message);
            }
        }
    }
}
