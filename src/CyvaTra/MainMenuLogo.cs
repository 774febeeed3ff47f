/*
 * Builds a screen-space overlay on the game's start menu that shows an embedded logo and/or an
 * alphabetized list of loaded BepInEx plugins recognised as part of the hub's family, each with a
 * status dot coloured by a Thunderstore version check. Tick is polled repeatedly. It removes the
 * overlay while ZNet.instance exists or the feature is switched off, and otherwise attaches it
 * once to the canvas reached from FejdStartup, after which it only repaints dots. Attach works out
 * the geometry, and AttachModList builds the rows and registers each dot in s_lights.
 * BeginFreshnessCheck then queues a single thread-pool pass that writes results into s_freshness
 * under s_freshnessGate and bumps a generation counter. PaintLights copies those results only when
 * the generation has changed and recolours the dots; the worker itself only writes the dictionary
 * and the summary string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyvaTra
{
    /// <summary>
    /// Adds the full ELVOTIA Hub logo and an optional active-mod list to the custom
    /// main-menu UI constructed by Jotunn at runtime.
    /// </summary>
    internal static class MainMenuLogo
    {
        /// <summary>
        /// Manifest resource read by LoadTexture. If it is absent, the load logs an error and
        /// s_sprite stays null, so the logo is simply left out.
        /// </summary>
        private const string ResourceName = "CyvaTra.logo.png";

        /// <summary>
        /// Backing texture for s_sprite, created once per session by LoadTexture and never released
        /// by Hide, so a rebuilt overlay reuses it.
        /// </summary>
        private static Texture2D s_texture;
        private static Sprite s_sprite;
        /// <summary>
        /// Root of the whole overlay. Tick treats non-null as "already built"; Hide destroys it and
        /// sets it back to null so the next Tick rebuilds.
        /// </summary>
        private static GameObject s_root;
        /// <summary>
        /// Panel object created by AttachModList; cleared together with s_root in Hide.
        /// </summary>
        private static GameObject s_modListObj;
        /// <summary>
        /// Set before the first load so LoadTexture runs at most once per session, even when it
        /// fails; a failed logo is not retried on later Ticks.
        /// </summary>
        private static bool s_loadAttempted;
        /// <summary>
        /// Limits the attach message to the first successful attach, even if the overlay is torn
        /// down and rebuilt.
        /// </summary>
        private static bool s_loggedAttach;
        /// <summary>
        /// Last scene name written to the log, so the scene message appears only when the active
        /// scene changes.
        /// </summary>
        private static string s_loggedScene;

        // --- Per-mod status lights ----------------------------------------
        // Each attached mod gets a small dot: gold = newer version on
        // Thunderstore, green = current, grey = not found on Thunderstore.
        private sealed class ModLight
        {
            /// <summary>
            /// Plugin GUID, used as the key into s_freshness when PaintLights looks up this dot's
            /// state.
            /// </summary>
            public string Guid;
            /// <summary>
            /// Dot image in the row. Once Unity destroys it, it compares equal to null, and
            /// PaintLights skips it.
            /// </summary>
            public Image Dot;
        }

        /// <summary>
        /// Plain data captured on the calling thread before queuing, so the worker thread never
        /// reads PluginInfo or config entries itself.
        /// </summary>
        private sealed class FreshnessJob
        {
            public string Guid;
            public string Name;
            /// <summary>
            /// Package id from PackageName; null when the display name has no letters or digits,
            /// which makes QueryFreshness answer Unpublished without a request.
            /// </summary>
            public string Package;
            /// <summary>
            /// Installed version as text, or empty when metadata has none; an empty value fails to
            /// parse in IsNewer, so such a mod can only show Current, never Update.
            /// </summary>
            public string Local;
            /// <summary>
            /// Snapshot of the PackageApiUrl setting at queue time; later changes to the setting do
            /// not affect a running check.
            /// </summary>
            public string BaseUrl;
        }

        /// <summary>
        /// Pending is both the state before an answer and the result of a failed query; a GUID
        /// missing from s_freshness is also treated as Pending.
        /// </summary>
        private enum Freshness
        {
            Pending = 0,
            Current = 1,
            Update = 2,
            Unpublished = 3,
        }

        /// <summary>
        /// Dots registered by AttachModList in row order; cleared by Hide so PaintLights has
        /// nothing to touch while no overlay exists.
        /// </summary>
        private static readonly List<ModLight> s_lights = new List<ModLight>();
        /// <summary>
        /// Results keyed by GUID, case-insensitively to match the other GUID tables. It is written
        /// by the worker thread under s_freshnessGate and copied by PaintLights.
        /// </summary>
        private static readonly Dictionary<string, Freshness> s_freshness =
            new Dictionary<string, Freshness>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards s_freshness, s_freshnessGeneration and writes to s_freshnessSummary between the
        /// worker thread and PaintLights.
        /// </summary>
        private static readonly object s_freshnessGate = new object();
        /// <summary>
        /// Incremented on every write by the worker; PaintLights repaints only when this differs
        /// from s_paintedGeneration.
        /// </summary>
        private static int s_freshnessGeneration;
        /// <summary>
        /// Starts at -1 so the first PaintLights call always paints, even before any result
        /// (generation 0). AttachModList resets it for the same reason after a rebuild.
        /// </summary>
        private static int s_paintedGeneration = -1;
        /// <summary>
        /// Once set, no further version check is queued for the rest of the session; Hide does not
        /// clear it.
        /// </summary>
        private static bool s_checkStarted;
        /// <summary>
        /// Final or aborted summary produced by the worker; PaintLights logs it once, on the first
        /// repaint after it appears.
        /// </summary>
        private static string s_freshnessSummary;
        private static bool s_summaryLogged;

        // The Thunderstore package id is derived from the mod's human name
        // (e.g. "LandDrakkar" -> "LandDrakkar/..."). A few display names
        // don't match their package name, so alias those explicitly rather
        // than guessing.
        private static readonly Dictionary<string, string> PackageAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "com.elvotia.landdrakkar", "LandDrakkar" },
            };

        // Status colors.
        private static readonly Color LightPending = new Color(0.45f, 0.48f, 0.54f, 0.45f);
        private static readonly Color LightCurrent = new Color(0.30f, 0.82f, 0.38f, 1.0f);  // green
        private static readonly Color LightUpdate = new Color(0.95f, 0.74f, 0.18f, 1.0f);   // gold
        private static readonly Color LightUnpublished = new Color(0.45f, 0.48f, 0.54f, 0.70f); // grey

        // Known ELVOTIA GUIDs, including mods outside the ELVOTIA GUID prefixes.
        private static readonly HashSet<string> KnownElvotiaGuids =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "com.cyvatra.cyvatra",
                "com.elvotia.qol",
                "com.elvotia.feastworks",
                "com.foodfreezer.foodfreezer",
                "com.elvotia.smartballista",
                "com.harvestturrets.harvestturrets",
                "com.harpoonlooter.harpoonlooter",
                "com.vikingvault.vikingvault",
                "com.searoute.searoute",
                "com.passagewind.passagewind",
                "com.tradewind.tradewind",
                "com.harpoonlongboat.harpoonlongboat",
                "com.safeharbor.safeharbor",
                "com.bluecollartrolls.bluecollartrolls",
                "com.storagesign.storagesign",
                "com.seatapult.seatapult",
                "com.custom.monsterreplacer",
                "custom.turretammofix",
                "com.elvotia.freyjasfeeder",
                "com.elvotia.cacophony",
                "com.elvotia.ominous",
                "com.elvotia.pebble",
                "com.elvotia.landdrakkar",
                "com.elvotia.chucknorse",
                "com.elvotia.craftingbrowser",
                "com.elvotia.ransnet",
                "com.elvotia.shipsense",
                "com.elvotia.ringmend",
                "com.elvotia.salvagestation",
                "com.elvotia.bifrostgateway",
                "com.elvotia.dudewheresmyboat",
                "com.elvotia.transporter",
                "com.elvotia.skald",
                "com.elvotia.dvergarskytram",
                "com.elvotia.hoardgoblin",
                "com.elvotia.brasseye",
                "com.elvotia.brasseye",
                "com.elvotia.dockfortress",
                "com.elvotia.odinseye",
                "com.elvotia.skyherd",
                "com.elvotia.lawspeaker",
                "com.elvotia.harpoonhookshot",
                "com.elvotia.ymirsmarrow",
                "com.elvotia.raiders",
                "com.elvotia.dropcrate",
                "com.stockmaster.stockmaster",
            };
        /// <summary>
        /// Extra panel height reserved for the legend row when versions are shown. The legend
        /// starts 6 below the tallest column and is 20 high, so it needs 26 of these 28 units.
        /// </summary>
        private const float LegendHeight = 28f;

        // Card styling.
        private static readonly Color CardFill = new Color(0.075f, 0.095f, 0.130f, 0.94f);
        private static readonly Color CardGold = new Color(0.74f, 0.58f, 0.28f, 0.95f);
        private static readonly Color HeaderFill = new Color(0.110f, 0.140f, 0.190f, 1.0f);
        /// <summary>
        /// White at 6% alpha, used for the hairlines drawn between rows when the card background is
        /// on.
        /// </summary>
        private static readonly Color RowLine = new Color(1f, 1f, 1f, 0.06f);

        /// <summary>
        /// Polled repeatedly. Once the overlay exists, it is cheap: one scene-name compare plus a
        /// generation check in PaintLights. Until then it retries each call until a FejdStartup and
        /// a Canvas can be found.
        /// </summary>
        internal static void Tick()
        {
            bool wantLogo = CyvaTraPlugin.ShowMainMenuLogo.Value;
            bool wantModList = CyvaTraPlugin.ShowActiveModList.Value;

            // Any of three conditions removes the overlay: the plugin is disabled, both the logo
            // and the list are off, or ZNet.instance exists. Hide is a no-op when nothing is
            // built.
            if (!CyvaTraPlugin.Enabled.Value || (!wantLogo && !wantModList) || ZNet.instance != null)
            {
                Hide();
                return;
            }

            string sceneName = SceneManager.GetActiveScene().name;
            if (!string.Equals(sceneName, s_loggedScene, StringComparison.Ordinal))
            {
                s_loggedScene = sceneName;
                Jotunn.Logger.LogInfo($"Main menu logo: active scene is '{sceneName}'.");
            }

            // Already attached: only refresh the status lights.
            if (s_root != null) { PaintLights(); return; }

            // FejdStartup.instance can still be null while the start scene loads. The object
            // search is a fallback limited to the scene named "start", so other scenes are not
            // scanned every call.
            FejdStartup startup = FejdStartup.instance;
            if (startup == null && string.Equals(sceneName, "start", StringComparison.OrdinalIgnoreCase))
            {
                startup = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
            }
            // No menu yet; return and try again on the next Tick.
            if (startup == null) return;

            Canvas canvas = null;
            if (startup.m_mainMenu != null)
            {
                // Preferred canvas is the one enclosing the main-menu object, so the overlay
                // shares its render mode and camera.
                canvas = startup.m_mainMenu.GetComponentInParent<Canvas>();
            }
            if (canvas == null)
            {
                // Fallback: any canvas under FejdStartup, including inactive ones (the true
                // argument).
                canvas = startup.GetComponentInChildren<Canvas>(true);
            }
            if (canvas == null) return;

            // The texture is loaded lazily, only when the logo is actually wanted and a canvas is
            // ready, and at most once per session.
            if (wantLogo && !s_loadAttempted)
            {
                s_loadAttempted = true;
                LoadTexture();
            }

            // Logo-only mode with no decoded sprite has nothing to show, so nothing is attached.
            // Because s_root stays null, Tick comes back here on later calls without reloading.
            if (wantLogo && s_sprite == null && !wantModList) return;

            // The logo is shown only when it is wanted and the sprite decoded. If both are wanted
            // but decoding failed, the list is attached alone.
            Attach(canvas, startup, wantLogo && s_sprite != null, wantModList);
        }

        private static void Attach(Canvas canvas, FejdStartup startup, bool showLogo, bool showList)
        {
            // When the list is off or no plugin matches, doList is false and only the logo area is
            // sized. A root is still created either way, which stops Tick from attaching again.
            List<PluginInfo> mods = showList ? GetActiveElvotiaMods() : new List<PluginInfo>();
            bool doList = mods.Count > 0;

            // --- Geometry ---
            float logoSize = CyvaTraPlugin.MainMenuLogoSize.Value;
            float rightMargin = CyvaTraPlugin.MainMenuLogoRightMargin.Value;
            float topMargin = CyvaTraPlugin.MainMenuLogoTopMargin.Value;

            float fontSize = CyvaTraPlugin.ModListFontSize.Value;
            float colWidth = CyvaTraPlugin.ModListColumnWidth.Value;
            const float colGap = 22f;
            const float paddingX = 16f;
            const float paddingTop = 12f;
            const float headerHeight = 28f;

            int numCols = 1;
            int itemsPerCol = 0;
            float rowHeight = 0;
            float panelHeight = 0;
            float listWidth = 0;

            if (doList)
            {
                // Config columns are clamped to 1..4 and then capped at the mod count. For
                // example, 4 columns with 2 mods gives 2 columns, and 3 columns with 5 mods gives
                // 3 columns of ceil(5/3) = 2 slots, filled 2, 2 and 1.
                numCols = Mathf.Clamp(Mathf.Min(Mathf.Clamp(CyvaTraPlugin.ModListColumns.Value, 1, 4), mods.Count), 1, 4);
                itemsPerCol = Mathf.CeilToInt((float)mods.Count / numCols);

                // Row pitch derived from the font size, not fixed, so larger
                // text never overflows its row and bleeds off the panel.
                float lineSpacingPct = Mathf.Max(0, CyvaTraPlugin.ModListLineSpacing.Value) / 100f;
                // A negative spacing is treated as 0. Example: font 16 with spacing 20 gives
                // max(22, 26) = 26, times 1 + 0.20 × 0.35 = 1.07, for a row height of 27.82.
                rowHeight = Mathf.Max(22f, fontSize + 10f) * (1f + lineSpacingPct * 0.35f);

                // Height follows the tallest column, which is itemsPerCol rows; shorter final
                // columns just leave empty space.
                float listHeight = itemsPerCol * rowHeight; // single-line rows
                // Example: 2 columns of width 200 give 400 + 22 (one gap) + 32 (padding on both
                // sides) = 454.
                listWidth = numCols * colWidth + (numCols - 1) * colGap + paddingX * 2;
                float legend = CyvaTraPlugin.ShowModVersions.Value ? LegendHeight : 0f;
                // Top padding 12, header 28, gap 10, rows, optional legend 28, bottom margin 14.
                // With two rows of 27.82 and the legend on, that is 50 + 55.64 + 28 + 14 = 147.64.
                panelHeight = paddingTop + headerHeight + 10f + listHeight + legend + 14f;
            }

            // Size the container to whichever element is wider, then center both inside it.
            float containerWidth = doList ? Mathf.Max(logoSize, listWidth) : logoSize;
            // The logo is stacked above the panel with a 16-unit gap. The same logoSize + 16 is
            // passed on as the panel's downward offset.
            float containerHeight = showLogo && doList ? logoSize + 16 + panelHeight
                                 : showLogo ? logoSize
                                 : panelHeight;

            // --- Root container (screen space, above the menu) ---
            s_root = new GameObject("CyvaTraMainMenuWidget");
            // Passing false keeps the new object's local layout instead of preserving world
            // position, so the anchors below are relative to the canvas.
            s_root.transform.SetParent(canvas.transform, false);

            RectTransform rootRect = s_root.AddComponent<RectTransform>();
            // Anchor and pivot both sit on the top-right corner, so the negative offsets move the
            // widget left by the right margin and down by the top margin, whatever the screen
            // size.
            rootRect.anchorMin = new Vector2(1f, 1f);
            rootRect.anchorMax = new Vector2(1f, 1f);
            rootRect.pivot = new Vector2(1f, 1f);
            rootRect.anchoredPosition = new Vector2(-rightMargin, -topMargin);
            rootRect.sizeDelta = new Vector2(containerWidth, containerHeight);

            // Keep this widget clear of the main-menu VerticalLayoutGroup
            // so the overlay stays pinned to the screen instead of reflowing.
            LayoutElement layoutIgnore = s_root.AddComponent<LayoutElement>();
            layoutIgnore.ignoreLayout = true;

            // A nested canvas with overrideSorting set and an order 100 above its parent draws
            // after the parent's content. The copied render mode, camera and plane distance keep
            // it in the same space as the menu.
            Canvas overlayCanvas = s_root.AddComponent<Canvas>();
            overlayCanvas.renderMode = canvas.renderMode;
            overlayCanvas.worldCamera = canvas.worldCamera;
            overlayCanvas.planeDistance = canvas.planeDistance;
            overlayCanvas.sortingLayerID = canvas.sortingLayerID;
            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingOrder = canvas.sortingOrder + 100;

            // --- Logo (centered horizontally within the container, pinned above the panel) ---
            if (showLogo)
            {
                GameObject logoObj = new GameObject("CyvaTraLogo");
                logoObj.transform.SetParent(s_root.transform, false);
                RectTransform logoRect = logoObj.AddComponent<RectTransform>();
                // Anchored at the top centre of the root, so when the list is wider than the logo
                // the logo stays centred above it.
                logoRect.anchorMin = new Vector2(0.5f, 1f);
                logoRect.anchorMax = new Vector2(0.5f, 1f);
                logoRect.pivot = new Vector2(0.5f, 1f);
                logoRect.anchoredPosition = new Vector2(0f, 0f);
                logoRect.sizeDelta = new Vector2(logoSize, logoSize);

                Image image = logoObj.AddComponent<Image>();
                image.sprite = s_sprite;
                image.preserveAspect = true;
                // Raycasts are disabled so the overlay never intercepts clicks meant for menu
                // buttons underneath.
                image.raycastTarget = false;

                // The config value is divided by 255, so 255 gives a fully opaque logo and roughly
                // 128 gives half transparency.
                float opacity = CyvaTraPlugin.MainMenuLogoOpacity.Value / 255f;
                image.color = new Color(1f, 1f, 1f, opacity);
            }

            // Moving the root to the end of the canvas's children also makes it draw after its
            // siblings.
            s_root.transform.SetAsLastSibling();

            if (doList)
            {
                // The panel's vertical offset is negative (below the logo) when the logo is shown,
                // and 0 when the list is alone at the top of the root.
                AttachModList(startup, mods, numCols, itemsPerCol, fontSize, rowHeight, colWidth, colGap, paddingX, paddingTop, headerHeight, listWidth, panelHeight, showLogo ? -(logoSize + 16) : 0f);
            }

            if (!s_loggedAttach)
            {
                s_loggedAttach = true;
                Jotunn.Logger.LogInfo($"Main menu logo & active mod list attached to '{canvas.name}'.");
            }
        }

        /// <summary>
        /// Builds the panel, header, columns, rows, dots and legend, and finally starts the version
        /// check. Any exception is logged as a warning, leaving the root and whatever was built so
        /// far in place.
        /// </summary>
        private static void AttachModList(FejdStartup startup, List<PluginInfo> mods, int numCols, int itemsPerCol,
                                          float fontSize, float rowHeight, float colWidth, float colGap, float paddingX,
                                          float paddingTop, float headerHeight, float totalWidth, float totalHeight,
                                          float panelY)
        {
            try
            {
                // Panel is centered under the logo as an overlay.
                s_modListObj = new GameObject("ELVOTIAActiveModsPanel");
                s_modListObj.transform.SetParent(s_root.transform, false);
                RectTransform panelRect = s_modListObj.AddComponent<RectTransform>();
                panelRect.anchorMin = new Vector2(0.5f, 1f);
                panelRect.anchorMax = new Vector2(0.5f, 1f);
                panelRect.pivot = new Vector2(0.5f, 1f);
                // Anchored at the top centre of the root, then pushed down by panelY so it sits
                // below the logo.
                panelRect.anchoredPosition = new Vector2(0f, panelY);
                panelRect.sizeDelta = new Vector2(totalWidth, totalHeight);

                // Card chrome only when background is on; otherwise rows float
                // on the bare menu.
                bool bg = CyvaTraPlugin.ShowModListBackground.Value;
                if (bg)
                {
                // Card chrome: dark fill wrapped in a thin ELVOTIA-gold frame.
                Image fill = s_modListObj.AddComponent<Image>();
                // The fill image sits on the panel object itself and spans the full panel
                // rectangle.
                fill.color = CardFill;
                fill.raycastTarget = false;

                // Four 2-unit edges drawn inside the panel bounds by AddEdge form the frame; all
                // four use the same colour.
                AddEdge(s_modListObj.transform, "GoldTop", CardGold, horizontal: true, atStart: true, thickness: 2f);
                AddEdge(s_modListObj.transform, "GoldBottom", CardGold, horizontal: true, atStart: false, thickness: 2f);
                AddEdge(s_modListObj.transform, "GoldLeft", CardGold, horizontal: false, atStart: true, thickness: 2f);
                AddEdge(s_modListObj.transform, "GoldRight", CardGold, horizontal: false, atStart: false, thickness: 2f);

                // Header band sits inside the gold frame.
                RectTransform headerBand = AddImage(s_modListObj.transform, "HeaderBand", HeaderFill).rectTransform;
                headerBand.anchorMin = new Vector2(0f, 1f);
                headerBand.anchorMax = new Vector2(1f, 1f);
                headerBand.pivot = new Vector2(0.5f, 1f);
                // Inset 6 units on each side (width change -12) and 6 down from the top. With
                // default padding its height is 12 + 28 - 4 = 36, spanning 6 to 42 below the top
                // edge.
                headerBand.anchoredPosition = new Vector2(0f, -6f);
                headerBand.sizeDelta = new Vector2(-12f, headerHeight + paddingTop - 4f);

                RectTransform headerRule = AddImage(s_modListObj.transform, "HeaderRule", CardGold).rectTransform;
                headerRule.anchorMin = new Vector2(0f, 1f);
                headerRule.anchorMax = new Vector2(1f, 1f);
                headerRule.pivot = new Vector2(0.5f, 1f);
                // Drawn 12 + 28 = 40 units below the top, inset 14 on each side (width change
                // -28), and 1 unit tall.
                headerRule.anchoredPosition = new Vector2(0f, -(paddingTop + headerHeight));
                headerRule.sizeDelta = new Vector2(-28f, 1f);
                }

                // --- Header: title and mod count ---
                TextMeshProUGUI header = AddText(s_modListObj.transform, "ELVOTIAModListHeader", startup,
                    fontSize + 2f, TextAlignmentOptions.Center);
                RectTransform headerRect = header.rectTransform;
                headerRect.anchorMin = new Vector2(0f, 1f);
                headerRect.anchorMax = new Vector2(1f, 1f);
                headerRect.pivot = new Vector2(0.5f, 1f);
                // Header text spans the panel width minus 24, starting at the top padding, with
                // height equal to headerHeight.
                headerRect.anchoredPosition = new Vector2(0f, -paddingTop);
                headerRect.sizeDelta = new Vector2(-24f, headerHeight);
                header.text = "<color=#FFD760><b>" + "ACTIVE ELVOTIA MODS" + "</b></color>   <color=#9AA3AD>" + mods.Count + "</color>";

                // --- Columns, each holding a chunk of the alphabetized list ---
                bool showVersions = CyvaTraPlugin.ShowModVersions.Value;
                // When dots are shown, 20 units at the right of each column are reserved for them.
                // A 200-wide column then leaves 200 - 20 - 8 = 172 for the name.
                float lightColumn = showVersions ? 20f : 0f;
                float nameWidth = colWidth - lightColumn - 8f;
                // With the defaults this is 12 + 28 + 10 = 50 units below the panel top.
                float colTop = paddingTop + headerHeight + 10f;
                for (int col = 0; col < numCols; col++)
                {
                    // Mods fill columns in order, so the sorted list reads top to bottom, then
                    // left to right.
                    int start = col * itemsPerCol;
                    int count = Mathf.Min(itemsPerCol, mods.Count - start);
                    // Later columns can be empty. For example, 5 mods in 4 columns gives 2 per
                    // column, filled 2, 2, 1; the fourth column would start at index 6 and have
                    // count -1, so it is skipped.
                    if (count <= 0) continue;

                    GameObject colObj = new GameObject("ELVOTIAModListCol_" + col);
                    colObj.transform.SetParent(s_modListObj.transform, false);
                    RectTransform colRect = colObj.AddComponent<RectTransform>();
                    colRect.anchorMin = new Vector2(0f, 1f);
                    colRect.anchorMax = new Vector2(0f, 1f);
                    colRect.pivot = new Vector2(0f, 1f);
                    // Column x position is the left padding plus col × (width + gap). With width
                    // 200 and gap 22, column 1 starts at 16 + 222 = 238.
                    colRect.anchoredPosition = new Vector2(paddingX + col * (colWidth + colGap), -colTop);
                    colRect.sizeDelta = new Vector2(colWidth, count * rowHeight);

                    for (int row = 0; row < count; row++)
                    {
                        PluginInfo info = mods[start + row];

                        GameObject rowObj = new GameObject("Row");
                        rowObj.transform.SetParent(colObj.transform, false);
                        RectTransform rowRect = rowObj.AddComponent<RectTransform>();
                        rowRect.anchorMin = new Vector2(0f, 1f);
                        rowRect.anchorMax = new Vector2(1f, 1f);
                        rowRect.pivot = new Vector2(0.5f, 1f);
                        // Each row is stacked one rowHeight below the previous one, measured from
                        // the top of its column.
                        rowRect.anchoredPosition = new Vector2(0f, -row * rowHeight);
                        rowRect.sizeDelta = new Vector2(0f, rowHeight);

                        // Single line per mod: the human display name.
                        TextMeshProUGUI name = AddText(rowObj.transform, "Name", startup, fontSize, TextAlignmentOptions.MidlineLeft);
                        RectTransform nameRect = name.rectTransform;
                        // Stretched vertically over the row but fixed in width from the left edge.
                        // With NoWrap and Ellipsis set in AddText, a long name is cut short
                        // instead of running under the dot.
                        nameRect.anchorMin = new Vector2(0f, 0f);
                        nameRect.anchorMax = new Vector2(0f, 1f);
                        nameRect.pivot = new Vector2(0f, 0.5f);
                        nameRect.anchoredPosition = new Vector2(2f, 0f);
                        nameRect.sizeDelta = new Vector2(nameWidth, 0f);
                        name.text = "<color=#F0E6D2>" + GetDisplayName(info) + "</color>";

                        // Version light — gold when a newer version exists on
                        // Thunderstore.
                        if (showVersions)
                        {
                            // The dot starts in the pending colour. PaintLights overwrites it once
                            // s_freshness has an entry for this GUID.
                            Image light = AddImage(rowObj.transform, "Light", LightPending);
                            light.sprite = LightSprite();
                            light.preserveAspect = true;
                            RectTransform lightRect = light.rectTransform;
                            lightRect.anchorMin = new Vector2(1f, 0.5f);
                            lightRect.anchorMax = new Vector2(1f, 0.5f);
                            lightRect.pivot = new Vector2(1f, 0.5f);
                            // Right-aligned 4 units in from the column edge and vertically
                            // centred, inside the 20-unit strip reserved by lightColumn.
                            lightRect.anchoredPosition = new Vector2(-4f, 0f);
                            lightRect.sizeDelta = new Vector2(11f, 11f);

                            // Registering the GUID is what lets PaintLights, running later,
                            // recolour this dot from the worker's results.
                            s_lights.Add(new ModLight { Guid = info.Metadata.GUID, Dot = light });
                        }

                        // Hairline divider between rows inside the column.
                        if (bg && row < count - 1)
                        {
                            RectTransform rule = AddImage(rowObj.transform, "Rule", RowLine).rectTransform;
                            rule.anchorMin = new Vector2(0f, 0f);
                            rule.anchorMax = new Vector2(1f, 0f);
                            rule.pivot = new Vector2(0.5f, 0f);
                            rule.anchoredPosition = Vector2.zero;
                            rule.sizeDelta = new Vector2(0f, 1f);
                        }
                    }
                }

                // --- Legend for the three light states, centered under the columns.
                if (showVersions)
                {
                    // Uses itemsPerCol, the tallest column, so the legend clears every column,
                    // plus a 6-unit gap.
                    float colBottom = colTop + itemsPerCol * rowHeight + 6f;
                    AddLegend(s_modListObj.transform, startup, Mathf.Max(11f, fontSize - 1f), -colBottom);
                    // Forces a repaint even if the generation has not moved. This matters after a
                    // rebuild when the check already finished, because the new dots would
                    // otherwise stay pending.
                    s_paintedGeneration = -1;
                    PaintLights();

                    // Thunderstore is only asked when version display is on.
                    BeginFreshnessCheck(mods);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("CyvaTra: could not attach active mod list: " + ex);
            }
        }

        /// <summary>
        /// Lays out the three legend entries in a horizontal group centred in a 20-unit-high strip,
        /// 24 units narrower than the panel. Each entry is sized by the LayoutElements that
        /// AddLegendItem attaches.
        /// </summary>
        private static void AddLegend(Transform parent, FejdStartup startup, float fontSize, float top)
        {
            GameObject row = new GameObject("LightLegend");
            row.transform.SetParent(parent, false);
            RectTransform rect = row.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, top);
            rect.sizeDelta = new Vector2(-24f, 20f);

            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 18f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            AddLegendItem(row.transform, startup, fontSize, LightCurrent, "Latest");
            AddLegendItem(row.transform, startup, fontSize, LightUpdate, "Update");
            AddLegendItem(row.transform, startup, fontSize, LightUnpublished, "Not published");
        }

        /// <summary>
        /// One legend entry: a fixed 10×10 dot followed by its label, grouped by a nested
        /// horizontal layout with 6 units between them.
        /// </summary>
        private static void AddLegendItem(Transform parent, FejdStartup startup, float fontSize,
                                          Color color, string label)
        {
            GameObject item = new GameObject(label);
            item.transform.SetParent(parent, false);

            HorizontalLayoutGroup layout = item.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            Image dot = AddImage(item.transform, "Light", color);
            dot.sprite = LightSprite();
            dot.preserveAspect = true;
            // The layout collapses an Image to min size, so give it fixed
            // bounds rather than letting it shrink to nothing.
            LayoutElement dotLayout = dot.gameObject.AddComponent<LayoutElement>();
            dotLayout.minWidth = 10f;
            dotLayout.minHeight = 10f;
            dotLayout.preferredWidth = 10f;
            dotLayout.preferredHeight = 10f;

            TextMeshProUGUI text = AddText(item.transform, "Label", startup, fontSize, TextAlignmentOptions.MidlineLeft);
            text.text = "<color=#9AA3AD>" + label + "</color>";

            // Size the label from its rendered width instead of relying on the
            // layout's preferred sizing, which can read back as zero.
            text.ForceMeshUpdate();
            float textWidth = text.preferredWidth;
            if (textWidth < 1f)
            {
                // Fallback estimate of 0.6 × font size per character. For example, "Update" at
                // size 15 gives 6 × 15 × 0.6 = 54.
                textWidth = label.Length * fontSize * 0.6f;
            }
            LayoutElement textLayout = text.gameObject.AddComponent<LayoutElement>();
            textLayout.preferredWidth = textWidth;
            textLayout.preferredHeight = fontSize + 4f;
        }

        /// <summary>
        /// Creates a child image with raycasts disabled, so neither decoration nor dots can block
        /// clicks on the menu.
        /// </summary>
        private static Image AddImage(Transform parent, string name, Color color)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            Image image = obj.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Draws one frame edge. Horizontal edges span the full width at the top (atStart) or
        /// bottom; vertical edges span the full height at the left (atStart) or right. The pivot
        /// matches the anchor, so the thickness grows inward.
        /// </summary>
        private static void AddEdge(Transform parent, string name, Color color, bool horizontal, bool atStart, float thickness)
        {
            RectTransform rect = AddImage(parent, name, color).rectTransform;
            if (horizontal)
            {
                float y = atStart ? 1f : 0f;
                rect.anchorMin = new Vector2(0f, y);
                rect.anchorMax = new Vector2(1f, y);
                rect.pivot = new Vector2(0.5f, y);
                rect.sizeDelta = new Vector2(0f, thickness);
            }
            else
            {
                float x = atStart ? 0f : 1f;
                rect.anchorMin = new Vector2(x, 0f);
                rect.anchorMax = new Vector2(x, 1f);
                rect.pivot = new Vector2(x, 0.5f);
                rect.sizeDelta = new Vector2(thickness, 0f);
            }
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Creates a one-line rich-text label. NoWrap plus Ellipsis keep every label to a single
        /// line, which the fixed row heights depend on.
        /// </summary>
        private static TextMeshProUGUI AddText(Transform parent, string name, FejdStartup startup, float fontSize,
                                               TextAlignmentOptions align)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();

            // Borrow the game's own font from the version label when available.
            if (startup != null && startup.m_versionLabel != null)
            {
                text.font = startup.m_versionLabel.font;
                text.fontSharedMaterial = startup.m_versionLabel.fontSharedMaterial;
            }

            text.fontSize = fontSize;
            text.alignment = align;
            text.richText = true;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// A soft circular light, drawn as an alpha ramp. Built once and
        /// shared by every dot.
        /// </summary>
        private static Sprite s_lightSprite;

        /// <summary>
        /// Built lazily on first use and cached in s_lightSprite, so every dot and legend entry
        /// shares one texture.
        /// </summary>
        private static Sprite LightSprite()
        {
            if (s_lightSprite != null) return s_lightSprite;

            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // The centre lies between pixels at 15.5, which keeps the circle symmetric across the
            // 32 columns and rows.
            float half = (size - 1) / 2f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - half;
                    float dy = y - half;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);

                    // Solid core, feathered edge, transparent outside.
                    float alpha = Mathf.Clamp01(half - distance + 0.6f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tex.SetPixels(pixels);
            // Making the texture no longer readable releases the CPU-side pixel copy, since
            // SetPixels is never called again.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            tex.hideFlags = HideFlags.HideAndDontSave;

            s_lightSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s_lightSprite.hideFlags = HideFlags.HideAndDontSave;
            return s_lightSprite;
        }

        // --- Lights --------------------------------------------------------

        private static void PaintLights()
        {
            // Recolours every registered dot from a copy of s_freshness, but only when the worker
            // has written something since the last paint. The lock is held only for the copy, not
            // for the painting.
            if (s_lights.Count == 0) return;

            Dictionary<string, Freshness> snapshot;
            lock (s_freshnessGate)
            {
                int generation = s_freshnessGeneration;
                if (generation == s_paintedGeneration) return;
                // The copy lets the worker keep writing under the lock while the loop below reads
                // without it.
                snapshot = new Dictionary<string, Freshness>(s_freshness, StringComparer.OrdinalIgnoreCase);
                s_paintedGeneration = generation;
            }

            // The worker's summary is logged once, on the first repaint after it has been set.
            if (!s_summaryLogged && s_freshnessSummary != null)
            {
                s_summaryLogged = true;
                Jotunn.Logger.LogInfo(s_freshnessSummary);
            }

            for (int i = 0; i < s_lights.Count; i++)
            {
                ModLight light = s_lights[i];
                if (light.Dot == null) continue;

                Freshness freshness;
                // A GUID with no result yet, or one the check stopped before reaching, paints as
                // Pending.
                if (!snapshot.TryGetValue(light.Guid, out freshness)) freshness = Freshness.Pending;
                light.Dot.color = ColorFor(freshness);
            }
        }

        /// <summary>
        /// Maps a state to its dot colour. Pending and any unmapped value share the dim pending
        /// colour.
        /// </summary>
        private static Color ColorFor(Freshness freshness)
        {
            switch (freshness)
            {
                case Freshness.Current: return LightCurrent;
                case Freshness.Update: return LightUpdate;
                case Freshness.Unpublished: return LightUnpublished;
                default: return LightPending;
            }
        }

        // --- Freshness check -------------------------------------------------
        // Thunderstore is asked once per session, off the main thread, with a
        // hard timeout per call.

        private static void BeginFreshnessCheck(List<PluginInfo> mods)
        {
            // The flag is set before queuing, so rebuilding the overlay after Hide never starts a
            // second pass in the same session.
            if (s_checkStarted || mods == null || mods.Count == 0) return;
            s_checkStarted = true;

            List<FreshnessJob> jobs = new List<FreshnessJob>(mods.Count);
            for (int i = 0; i < mods.Count; i++)
            {
                PluginInfo info = mods[i];
                // Entries without a GUID are skipped because results are keyed by GUID.
                if (info?.Metadata == null || string.IsNullOrEmpty(info.Metadata.GUID)) continue;

                jobs.Add(new FreshnessJob
                {
                    Guid = info.Metadata.GUID,
                    Name = GetDisplayName(info),
                    Package = PackageName(info),
                    Local = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "",
                    BaseUrl = CyvaTraPlugin.PackageApiUrl.Value
                });
            }

            // The network work runs on a thread-pool thread so that blocking requests and sleeps
            // never stall the caller.
            ThreadPool.QueueUserWorkItem(_ => RunFreshnessCheck(jobs));
        }

        /// <summary>
        /// Queries the jobs one after another and stores each result as soon as it arrives, so dots
        /// fill in progressively while later jobs are still pending.
        /// </summary>
        private static void RunFreshnessCheck(List<FreshnessJob> jobs)
        {
            // Adds TLS 1.2 to the already enabled protocols. Any exception from setting the
            // protocol is ignored and the requests proceed anyway.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            int currentCount = 0;
            int updateCount = 0;
            int unpublishedCount = 0;
            int failed = 0;
            List<string> newer = new List<string>();

            for (int i = 0; i < jobs.Count; i++)
            {
                FreshnessJob job = jobs[i];
                // failed counts consecutive network failures. QueryFreshness resets it to 0 on a
                // parsed version or a 404, so only an unbroken run of failures can trigger the
                // stop below.
                Freshness freshness = QueryFreshness(job, ref failed);

                lock (s_freshnessGate)
                {
                    // Pending results are stored too, so a failed mod keeps the pending colour
                    // instead of being left without an entry.
                    s_freshness[job.Guid] = freshness;
                    s_freshnessGeneration++;
                }

                if (freshness == Freshness.Current)
                {
                    currentCount++;
                }
                else if (freshness == Freshness.Update)
                {
                    updateCount++;
                    newer.Add(job.Name + " (have " + job.Local + ")");
                }
                else if (freshness == Freshness.Unpublished)
                {
                    unpublishedCount++;
                }

                // After 4 consecutive failures the loop ends. Mods not yet queried never get an
                // entry and stay Pending, and the summary becomes the stop message instead of the
                // counts.
                if (failed >= 4)
                {
                    // Thunderstore is unreachable, not the mods. Stop instead
                    // of hammering it; lights stay pending.
                    lock (s_freshnessGate)
                    {
                        s_freshnessSummary = "CyvaTra: Thunderstore version check stopped after repeated "
                                             + "failures. Lights left dim are unchecked.";
                        s_freshnessGeneration++;
                    }
                    return;
                }

                // A small gap between calls keeps this well inside Thunderstore's limits.
                Thread.Sleep(75);
            }

            // Pending results are counted in none of the three totals. Example: "3 current, 1
            // update, 2 not on Thunderstore." The plural "s" is dropped only when exactly one
            // update is found.
            string summary = "CyvaTra: mod lights — " + currentCount + " current, "
                             + updateCount + " update" + (updateCount == 1 ? "" : "s") + ", "
                             + unpublishedCount + " not on Thunderstore.";
            if (newer.Count > 0)
            {
                summary += " Newer on Thunderstore: " + string.Join(", ", newer);
            }

            lock (s_freshnessGate)
            {
                s_freshnessSummary = summary;
                s_freshnessGeneration++;
            }
        }

        /// <summary>
        /// Returns Update, Current or Unpublished for a real answer and Pending for a failure,
        /// adjusting the caller's consecutive-failure counter through failed.
        /// </summary>
        private static Freshness QueryFreshness(FreshnessJob job, ref int failed)
        {
            // No package id means no request is made, and the failure counter is left unchanged.
            if (string.IsNullOrEmpty(job.Package)) return Freshness.Unpublished;

            // The base address comes from the PackageApiUrl setting, and only the package segment
            // varies per mod.
            string url = job.BaseUrl + job.Package + "/";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Both the connection and the body read are limited to 8000 ms, so one stalled
                // call costs at most a few seconds of the worker's time.
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.UserAgent = "CyvaTra";

                // Thunderstore reports an unknown package as 404. That is a
                // real answer, not a network failure, so it shouldn't count
                // towards the circuit breaker.
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream ?? Stream.Null))
                {
                    // Only the first 4096 characters are examined, so version_number has to appear
                    // within that text. ReadBlock waits for them, as the reply can come in pieces.
                    char[] buffer = new char[4096];
                    int read = reader.ReadBlock(buffer, 0, buffer.Length);
                    string body = read > 0 ? new string(buffer, 0, read) : "";

                    string latest = ReadVersionNumber(body);
                    // A response without a readable version_number counts as Unpublished. It
                    // neither adds to nor resets the failure counter.
                    if (string.IsNullOrEmpty(latest)) return Freshness.Unpublished;

                    failed = 0;
                    // Example: remote 1.4.0 against local 1.3.2 gives Update; equal versions, or
                    // an older remote, give Current.
                    return IsNewer(latest, job.Local) ? Freshness.Update : Freshness.Current;
                }
            }
            catch (WebException ex)
            {
                // An HTTP error response is distinguished from a transport failure. Only a 404 is
                // a real answer; other status codes fall through as failures.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    HttpStatusCode status = response.StatusCode;
                    response.Close();
                    if (status == HttpStatusCode.NotFound)
                    {
                        failed = 0;
                        return Freshness.Unpublished;
                    }
                }
                // Timeouts, DNS errors and non-404 statuses all count towards the stop threshold
                // in RunFreshnessCheck.
                failed++;
                return Freshness.Pending;
            }
            catch
            {
                // Any other exception, for example a malformed URL from the setting, is treated as
                // a network failure as well.
                failed++;
                return Freshness.Pending;
            }
        }

        /// <summary>
        /// The Thunderstore package id. Derived from the display name with any
        /// non-alphanumeric characters stripped. Names that still don't line
        /// up go in the alias table.
        /// </summary>
        private static string PackageName(PluginInfo info)
        {
            // The alias table wins over the derived name. Otherwise only letters and digits are
            // kept, so "Foo-Bar 2" becomes "FooBar2"; a name with none of them returns null.
            string guid = info.Metadata.GUID ?? "";
            string aliased;
            if (PackageAliases.TryGetValue(guid, out aliased)) return aliased;

            string name = GetDisplayName(info);
            StringBuilder clean = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c)) clean.Append(c);
            }
            return clean.Length > 0 ? clean.ToString() : null;
        }

        /// <summary>
        /// Pulls the first version_number out of Thunderstore's JSON without a
        /// full parser.
        /// </summary>
        private static string ReadVersionNumber(string json)
        {
            // Finds the first occurrence of the key, then returns the text between the next two
            // double quotes. For example, "version_number": "1.2.3" yields 1.2.3. It returns null
            // when the key or either quote is missing.
            const string key = "\"version_number\"";
            int keyIndex = json.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0) return null;

            int open = json.IndexOf('"', keyIndex + key.Length);
            if (open < 0) return null;
            int end = json.IndexOf('"', open + 1);
            if (end < 0) return null;

            return json.Substring(open + 1, end - open - 1);
        }

        /// <summary>
        /// Both strings must parse as System.Version. Anything unparsable, including an empty local
        /// version, returns false and so reports Current.
        /// </summary>
        private static bool IsNewer(string remote, string local)
        {
            Version r, l;
            if (!Version.TryParse(remote, out r) || !Version.TryParse(local, out l)) return false;
            return r.CompareTo(l) > 0;
        }

        // --- Mod detection ---------------------------------------------------

        internal static List<PluginInfo> GetActiveElvotiaMods()
        {
            // Filters Chainloader.PluginInfos through IsElvotiaMod, optionally drops the hub's own
            // GUID, and sorts by display name case-insensitively. Attach relies on that order to
            // fill its columns alphabetically.
            List<PluginInfo> mods = new List<PluginInfo>();
            // Before BepInEx has populated its plugin table there is nothing to list, and an empty
            // list is returned.
            if (Chainloader.PluginInfos == null) return mods;

            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
            {
                PluginInfo info = pair.Value;
                if (info == null || info.Metadata == null) continue;
                if (!CyvaTraPlugin.IncludeHubInList.Value
                    && string.Equals(info.Metadata.GUID, "com.cyvatra.cyvatra", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (IsElvotiaMod(info)) mods.Add(info);
            }

            mods.Sort(delegate(PluginInfo a, PluginInfo b)
            {
                return string.Compare(GetDisplayName(a), GetDisplayName(b), StringComparison.OrdinalIgnoreCase);
            });
            return mods;
        }

        // A mod counts as ELVOTIA when it is a known GUID, uses a ELVOTIA GUID
        // prefix, or declares a dependency on the hub.
        internal static bool IsElvotiaMod(PluginInfo info)
        {
            // Three tests are tried in order: the known-GUID set, the two GUID prefixes, then a
            // declared dependency on the hub's GUID. The first match wins.
            if (info?.Metadata == null) return false;

            string guid = info.Metadata.GUID;
            if (string.IsNullOrEmpty(guid)) return false;

            if (KnownElvotiaGuids.Contains(guid)) return true;

            // Publisher namespace prefixes.
            if (guid.StartsWith("com.elvotia.", StringComparison.OrdinalIgnoreCase) ||
                guid.StartsWith("com.cyvatra.", StringComparison.OrdinalIgnoreCase)) return true;

            // The one signal that survives any future rename or new
            // namespace: a declared hard dependency on the hub itself. A mod
            // that needs CyvaTra to load is, by definition, one of ours.
            if (info.Dependencies != null)
            {
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    if (string.Equals(dependency.DependencyGUID,
                                      "com.cyvatra.cyvatra",
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Falls back to the GUID when the metadata name is blank. The same value drives sorting,
        /// row labels and the derived package id.
        /// </summary>
        private static string GetDisplayName(PluginInfo info)
        {
            string name = info.Metadata.Name;
            if (string.IsNullOrWhiteSpace(name)) name = info.Metadata.GUID;
            return name;
        }

        /// <summary>
        /// Destroys the overlay and drops the dot references so PaintLights does nothing until the
        /// next attach. Loaded textures, freshness results and the check-started flag are kept, so
        /// a rebuild reuses them without new requests.
        /// </summary>
        private static void Hide()
        {
            if (s_root == null) return;

            UnityEngine.Object.Destroy(s_root);
            s_root = null;
            s_modListObj = null;
            s_lights.Clear();
        }

        /// <summary>
        /// Reads the embedded PNG into memory and decodes it with Texture2D.LoadImage into a
        /// sprite. Any failure, including a missing resource, is logged as an error and leaves
        /// s_sprite null.
        /// </summary>
        private static void LoadTexture()
        {
            try
            {
                using (Stream stream = typeof(MainMenuLogo).GetTypeInfo().Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Embedded resource not found: " + ResourceName);
                    }

                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        byte[] bytes = buffer.ToArray();

                        // The 2×2 size is only a placeholder; LoadImage replaces it with the
                        // image's real dimensions.
                        s_texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!s_texture.LoadImage(bytes, false))
                        {
                            // On a decode failure the half-made texture is destroyed first, so no
                            // orphaned texture remains before the exception reaches the log.
                            UnityEngine.Object.Destroy(s_texture);
                            s_texture = null;
                            throw new InvalidDataException("Unity could not decode the embedded logo.");
                        }

                        s_texture.name = "ELVOTIA Hub Logo";
                        s_texture.wrapMode = TextureWrapMode.Clamp;
                        s_texture.filterMode = FilterMode.Bilinear;
                        // HideAndDontSave keeps the texture and sprite out of the hierarchy and
                        // out of unused-asset unloading, so they outlive the overlay that displays
                        // them.
                        s_texture.hideFlags = HideFlags.HideAndDontSave;

                        s_sprite = Sprite.Create(
                            s_texture,
                            new Rect(0f, 0f, s_texture.width, s_texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        s_sprite.name = "ELVOTIA Hub Logo";
                        s_sprite.hideFlags = HideFlags.HideAndDontSave;
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Could not load the main-menu logo: " + ex.Message);
            }
        }
    }
}
