/*
 * Hosts one IMGUI window in which other mods register tabs, each a draw callback that receives the
 * body rect. Update owns input. It opens the board on a fresh hotkey press when no other game UI
 * or text field is active. While the board is open, it keeps the cursor free and decides whether
 * the hotkey or Escape closes the board. OnGUI then draws either the full window (backdrop,
 * draggable header, size and font controls, tab bar, scaled body) or, when a tab yields, just a
 * side shell around that tab's body. Escape is split across two Updates through shared static
 * flags so a tab's OnGUI can claim it first, and the Harmony patches in HallInput block game input
 * while IsOpen is true.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyvaTra
{
    /// <summary>The in-game ELVOTIA board. One window, host-drawn tabs.</summary>
    public class HallBoard : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy only if it still points at that component; every
        /// static entry point checks it before touching m_open.
        /// </summary>
        public static HallBoard Instance { get; private set; }

        public static bool Ready { get { return Instance != null; } }

        /// <summary>
        /// Polled every frame by the HallInput patches; false whenever no instance exists.
        /// </summary>
        public static bool IsOpen
        {
            get { return Instance != null && Instance.m_open; }
        }

        /// <summary>Whole UI scale as a fraction while open, so a player can enlarge or shrink the board.</summary>
        public static float TextScale
        {
            get
            {
                ConfigEntry<int> e = CyvaTraPlugin.HallFontPercent;
                // The config value is clamped before dividing: 130 gives 1.3, an out-of-range 200
                // gives 1.6, and a missing config entry counts as 100, giving 1.0.
                return Mathf.Clamp(e != null ? e.Value : 100, 80, 160) / 100f;
            }
        }

        /// <summary>
        /// One registered tab. Id is matched case-insensitively, Order and then Title fix its place
        /// in the bar, and Draw receives the body rect in the tab's own unscaled units.
        /// </summary>
        private sealed class Tab
        {
            public string Id;
            public string Title;
            public int Order;
            public Action<Rect> Draw;
        }

        /// <summary>
        /// Re-sorted after every Register; s_index is a position in this list and is clamped before
        /// each use.
        /// </summary>
        private static readonly List<Tab> s_tabs = new List<Tab>();
        private static int s_index;
        /// <summary>
        /// Set through SetYield. While true, OnGUI draws only the side shell and Update never
        /// queues Escape for closing. Close and clicking any tab clear it.
        /// </summary>
        private static bool s_yield;
        /// <summary>
        /// Set by HoldEscape from a tab's OnGUI and consumed by the next Update, which then ignores
        /// the pending Escape.
        /// </summary>
        private static bool s_escapeHeld;
        /// <summary>
        /// Set by the Update that sees Escape and acted on by the next one, so that the tabs' OnGUI
        /// in between, which sees the same key, can still hold it.
        /// </summary>
        private static bool s_escapePending;
        /// <summary>
        /// Chooses between the narrow left-docked layout (30% wide, nearly full height) and the
        /// centred layout at 80% by 80%.
        /// </summary>
        private static bool s_compact;
        /// <summary>
        /// False until PlaceWindow sets an initial position; reset when the size toggles so the
        /// window is placed afresh.
        /// </summary>
        private static bool s_placed;
        private static Rect s_window;
        private static bool s_dragging;
        /// <summary>
        /// Mouse position relative to the window's top-left at mouse-down, so the window keeps the
        /// same grip point while it follows the cursor.
        /// </summary>
        private static Vector2 s_dragOffset;

        private static readonly Color ColBackdrop = new Color(0f, 0f, 0f, 0.8f);
        private static readonly Color ColWindow = new Color(0.08f, 0.1f, 0.14f, 0.99f);
        private static readonly Color ColBorder = new Color(0.74f, 0.58f, 0.28f, 1f);
        private static readonly Color ColInner = new Color(0.18f, 0.23f, 0.32f, 0.85f);
        private static readonly Color ColHeader = new Color(0.12f, 0.16f, 0.22f, 1f);
        private static readonly Color ColTab = new Color(0.1f, 0.13f, 0.18f, 0.95f);
        private static readonly Color ColTabOn = new Color(0.22f, 0.18f, 0.08f, 0.98f);
        private static readonly Color ColGold = new Color(1f, 0.84f, 0.38f, 1f);
        private static readonly Color ColWhite = new Color(0.92f, 0.95f, 0.98f, 1f);
        private static readonly Color ColMuted = new Color(0.6f, 0.66f, 0.75f, 1f);

        private bool m_open;
        /// <summary>
        /// A 1×1 white texture created in Awake; DrawRect tints it through GUI.color to fill any
        /// rect in any colour.
        /// </summary>
        private Texture2D m_white;
        /// <summary>
        /// Label styles keyed by size, weight, anchor and colour, so OnGUI reuses them instead of
        /// building a new GUIStyle for every label each frame.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> s_styles = new Dictionary<string, GUIStyle>();

        /// <summary>Register a ELVOTIA mod's tab. Safe to call many times; re-registering an id updates it.</summary>
        public static void Register(string id, string title, int order, Action<Rect> draw)
        {
            // An empty id or a null callback is ignored without logging.
            if (string.IsNullOrEmpty(id) || draw == null)
            {
                return;
            }

            for (int i = 0; i < s_tabs.Count; i++)
            {
                // Case-insensitive, so "Trade" and "trade" update one tab rather than adding a
                // second.
                if (string.Equals(s_tabs[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty title falls back to the id.
                    s_tabs[i].Title = string.IsNullOrEmpty(title) ? id : title;
                    s_tabs[i].Order = order;
                    s_tabs[i].Draw = draw;
                    // Re-sort because the order or title may have changed.
                    SortTabs();
                    return;
                }
            }

            s_tabs.Add(new Tab
            {
                Id = id,
                Title = string.IsNullOrEmpty(title) ? id : title,
                Order = order,
                Draw = draw
            });
            SortTabs();
            CyvaTraPlugin.Log?.LogInfo("ELVOTIA board tab '" + title + "' (" + id + ")");
        }

        /// <summary>Open the window, optionally landing on a tab. Returns false if the board is unavailable.</summary>
        public static bool Open(string tabId)
        {
            // Fails without an instance or a living local player. An unknown tabId fails without
            // opening, while a null or empty one keeps the current tab.
            if (Instance == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return false;
            }

            if (!string.IsNullOrEmpty(tabId))
            {
                int index = IndexOf(tabId);
                if (index < 0)
                {
                    return false;
                }

                s_index = index;
            }

            // Update and OnGUI keep freeing the cursor every frame after this while the board is
            // open.
            Instance.m_open = true;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            return true;
        }

        public static void Close()
        {
            // Even when the board is already closed, the yield and held-Escape flags are cleared
            // so a tab's leftover request cannot carry into the next opening.
            if (Instance == null || !Instance.m_open)
            {
                s_yield = false;
                s_escapeHeld = false;
                return;
            }

            Instance.m_open = false;
            s_yield = false;
            s_escapeHeld = false;
            s_escapePending = false;
            s_dragging = false;
            // The cursor is left alone while the inventory screen is visible; otherwise it is
            // hidden and locked again.
            if (!InventoryGui.IsVisible())
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        /// <summary>True when the open board is currently showing that mod's tab. Mods use this to decide whether a Close belongs to them.</summary>
        public static bool IsHosting(string id)
        {
            if (!IsOpen || s_tabs.Count == 0 || string.IsNullOrEmpty(id))
            {
                return false;
            }

            // Clamped the same way as in DrawActive, so this reports the tab that is actually
            // being drawn.
            int index = Mathf.Clamp(s_index, 0, s_tabs.Count - 1);
            return string.Equals(s_tabs[index].Id, id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A registered mod marks its own tab busy so Escape is theirs while a menu of their own is up.</summary>
        public static void SetYield(bool yieldScreen)
        {
            // There is no id check, so any caller can set or clear it; Close and tab clicks clear
            // it too.
            s_yield = yieldScreen;
        }

        /// <summary>
        /// The hotkey is refused while a menu, console, inventory, map text input or chat dialog is
        /// up, or while any IMGUI control holds keyboard focus, so typing the key into a field does
        /// not open the board.
        /// </summary>
        private bool CanOpen()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return false;
            }

            if (Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || Minimap.InTextInput())
            {
                return false;
            }

            if (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible())
            {
                return false;
            }

            if (GUIUtility.keyboardControl != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>A foreign tab calls this from its own OnGUI when it has closed itself on Escape, which means the key must not also close the board.</summary>
        public static void HoldEscape()
        {
            s_escapeHeld = true;
        }

        private bool m_hotkeyWasDown;

        /// <summary>
        /// Edge-detects the configured shortcut: it returns true only on the frame the key goes
        /// from up to down, so holding the key does not toggle the board every frame. It must run
        /// on every Update, open or closed, to keep m_hotkeyWasDown current.
        /// </summary>
        private bool HotkeyDown()
        {
            if (CyvaTraPlugin.HallKey == null)
            {
                return false;
            }

            bool down = CyvaTraPlugin.HallKey.Value.IsDown();
            bool pressed = down && !m_hotkeyWasDown;
            m_hotkeyWasDown = down;
            return pressed;
        }

        // Escape is read in Update only.
        private void Update()
        {
            // Read before the open check so the edge state stays current in both states.
            bool hotkey = HotkeyDown();

            if (!m_open)
            {
                if (hotkey && CanOpen())
                {
                    // Passing null keeps whichever tab was selected last.
                    Open(null);
                }
                return;
            }

            // Captured and cleared at once so a tab's HoldEscape affects exactly the Escape seen
            // by the Update before it.
            bool handed = s_escapeHeld;
            s_escapeHeld = false;
            // Escape is queued by the previous Update, after which that frame's OnGUI may have
            // called HoldEscape.
            bool escape = s_escapePending;
            s_escapePending = false;

            Player player = Player.m_localPlayer;
            // A dead or missing player, or the game menu appearing, closes the board through the
            // usual Close path.
            if (player == null || player.IsDead() || Menu.IsVisible())
            {
                Close();
                return;
            }

            PlayerController.SetTakeInputDelay(0.25f);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            // The hotkey closes the board only when no text field has focus, so typing that key
            // into a tab's field does not close it.
            if (hotkey && GUIUtility.keyboardControl == 0)
            {
                Close();
                return;
            }

            // A pending Escape closes the board now unless a tab's OnGUI claimed it in between.
            if (escape && !handed)
            {
                Close();
                return;
            }

            // On Escape or gamepad B, a focused text field first just loses focus. Otherwise,
            // unless a tab yields, the key is queued for the next Update. For example, a tab whose
            // sub-menu closes on Escape calls HoldEscape during OnGUI, so the board stays open.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                if (GUIUtility.keyboardControl != 0)
                {
                    GUIUtility.keyboardControl = 0;
                }
                else if (!s_yield)
                {
                    s_escapePending = true;
                }
            }
        }

        private void Awake()
        {
            // The most recently awakened component becomes the instance.
            Instance = this;
            m_white = new Texture2D(1, 1);
            m_white.SetPixel(0, 0, Color.white);
            m_white.Apply();
        }

        private void OnDestroy()
        {
            // Only cleared if this is still the active instance, so destroying an older duplicate
            // does not unset a newer one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn without a local player, even if m_open is still set.
            if (!m_open || Player.m_localPlayer == null)
            {
                return;
            }

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();

            int previousDepth = GUI.depth;
            // Lower depth draws on top, so -50 places the board above OnGUI content at the default
            // depth 0; the finally block restores the previous depth.
            GUI.depth = -50;
            try
            {
                if (s_yield)
                {
                    DrawYielded();
                }
                else
                {
                    DrawFull();
                }
            }
            finally
            {
                GUI.depth = previousDepth;
            }
        }

        /// <summary>
        /// Placement and drag run before any drawing, so each event pass uses the updated window
        /// rect. The header controls come before the tab bar and body.
        /// </summary>
        private void DrawFull()
        {
            DrawRect(new Rect(0f, 0f, Screen.width, Screen.height), ColBackdrop);

            PlaceWindow();
            HandleDrag();
            Rect window = s_window;
            DrawBox(window, ColWindow, ColBorder, 2f);
            DrawBorder(new Rect(window.x + 3f, window.y + 3f, window.width - 6f, window.height - 6f), ColInner, 1f);

            Rect header = new Rect(window.x + 12f, window.y + 10f, window.width - 24f, 32f);
            DrawBox(header, ColHeader, ColInner, 1f);
            GUI.Label(new Rect(header.x + 10f, header.y, 64f, header.height), "ELVOTIA", Style(16, true, TextAnchor.MiddleLeft, ColGold));
            // Buttons are laid out from the header's right edge inward.
            float right = header.xMax - 4f;
            float rowY = header.y + 4f;

            // Laid out right to left: close, A+, percentage label, A-, then the size toggle. These
            // widths and gaps must match the reserved sum in HandleDrag.
            Rect close = TakeButton(ref right, rowY, 24f);
            Rect up = TakeButton(ref right, rowY, 36f);
            Rect percent = TakeButton(ref right, rowY, 44f);
            Rect down = TakeButton(ref right, rowY, 36f);
            Rect resize = TakeButton(ref right, rowY, 44f);

            // The label names the size it switches to: the compact layout shows 80% and the full
            // layout shows 30%.
            if (Button(resize, s_compact ? "80%" : "30%", ColGold))
            {
                // Place the window afresh for the new size instead of reusing the old position.
                s_compact = !s_compact;
                s_placed = false;
                s_dragging = false;
            }

            if (NudgeButton(down, "A-"))
            {
                NudgeFont(-10);
            }

            // Formatted as a percentage, so a scale of 1.3 shows 130%.
            GUI.Label(percent, TextScale.ToString("0%"), Style(12, true, TextAnchor.MiddleCenter, ColGold));

            if (NudgeButton(up, "A+"))
            {
                NudgeFont(10);
            }

            if (Button(close, "x", ColWhite))
            {
                // Returning straight away means no tab draws in the same pass once the board has
                // closed.
                Close();
                return;
            }

            Rect tabBar = new Rect(window.x + 12f, header.yMax + 8f, window.width - 24f, 32f);
            DrawTabs(tabBar);

            // The body runs from 8px below the tab bar to 12px above the window's bottom edge (20
            // minus the 8px gap).
            Rect body = new Rect(window.x + 12f, tabBar.yMax + 8f, window.width - 24f, window.yMax - tabBar.yMax - 20f);
            DrawScaled(body);
        }

        // Takes a button width off the right edge and advances the cursor past a 4px gap.
        private static Rect TakeButton(ref float right, float y, float width)
        {
            // Example: with right at 500 and width 24, the rect spans 476 to 500, and right
            // becomes 472 for the next button.
            right -= width;
            Rect rect = new Rect(right, y, width, 24f);
            right -= 4f;
            return rect;
        }

        private static void PlaceWindow()
        {
            // Size is recomputed from the screen every frame. At 1920×1080 the full layout is
            // 1536×864, first placed at (192,108); the compact layout is 576×1048 at (16,16).
            float width = Screen.width * (s_compact ? 0.30f : 0.80f);
            float height = s_compact ? Screen.height - 32f : Screen.height * 0.80f;
            if (!s_placed)
            {
                float startX = s_compact ? 16f : (Screen.width - width) * 0.5f;
                float startY = s_compact ? 16f : (Screen.height - height) * 0.5f;
                s_window = new Rect(startX, startY, width, height);
                s_placed = true;
            }
            else
            {
                s_window.width = width;
                s_window.height = height;
                // Later frames keep the dragged position but clamp it so the window stays on
                // screen; Max(0, …) keeps the clamp range valid when the window is larger than the
                // screen.
                s_window.x = Mathf.Clamp(s_window.x, 0f, Mathf.Max(0f, Screen.width - width));
                s_window.y = Mathf.Clamp(s_window.y, 0f, Mathf.Max(0f, Screen.height - height));
            }
        }

        private static void NudgeFont(int delta)
        {
            ConfigEntry<int> config = CyvaTraPlugin.HallFontPercent;
            if (config == null)
            {
                return;
            }

            // Writes the config entry directly, clamped to the same 80–160 range, and TextScale
            // reads the new value on the next draw.
            config.Value = Mathf.Clamp(config.Value + delta, 80, 160);
        }

        private bool NudgeButton(Rect rect, string text)
        {
            return Button(rect, text, ColGold);
        }

        /// <summary>
        /// Handles the current IMGUI event: a mouse-down on the handle starts a drag, drag events
        /// move and clamp the window, and mouse-up ends the drag. Each consumed event is Used so
        /// nothing drawn later reacts to it.
        /// </summary>
        private void HandleDrag()
        {
            Event e = Event.current;
            if (e == null)
            {
                return;
            }

            Rect header = new Rect(s_window.x + 12f, s_window.y + 10f, s_window.width - 24f, 32f);
            // The header's right edge carries the window controls, so dragging only counts on the title itself
            // rather than swallowing every button up there along with the first mouse-down over it.
            const float reserved = 24f + 4f + 36f + 4f + 44f + 4f + 36f + 4f + 44f + 4f;
            Rect handle = new Rect(header.x, header.y, Mathf.Max(48f, header.width - reserved), header.height);

            if (e.type == EventType.MouseDown && handle.Contains(e.mousePosition))
            {
                s_dragging = true;
                s_dragOffset = e.mousePosition - new Vector2(s_window.x, s_window.y);
                e.Use();
                return;
            }

            if (e.type == EventType.MouseDrag && s_dragging)
            {
                s_window.x = e.mousePosition.x - s_dragOffset.x;
                s_window.y = e.mousePosition.y - s_dragOffset.y;
                s_window.x = Mathf.Clamp(s_window.x, 0f, Mathf.Max(0f, Screen.width - s_window.width));
                s_window.y = Mathf.Clamp(s_window.y, 0f, Mathf.Max(0f, Screen.height - s_window.height));
                e.Use();
                return;
            }

            if (e.type == EventType.MouseUp && s_dragging)
            {
                s_dragging = false;
                e.Use();
            }
        }

        /// <summary>
        /// When a tab yields, only a 520px-wide shell near the right edge is drawn, with no
        /// backdrop, header or tab bar. At 1080px screen height it is 760px tall at y=160. The tab
        /// still draws through the same scaled path.
        /// </summary>
        private void DrawYielded()
        {
            float width = 520f;
            float height = Mathf.Min(760f, Screen.height - 40f);
            Rect shell = new Rect(Screen.width - width - 20f, (Screen.height - height) * 0.5f, width, height);
            DrawBox(shell, ColWindow, ColBorder, 2f);
            Rect body = new Rect(shell.x + 8f, shell.y + 8f, shell.width - 16f, shell.height - 16f);
            DrawScaled(body);
        }

        // GUI.matrix scales every label, button, and hit test painted inside it, so the tab below draws at its native
        // sizes and still grows to fit the board and the player's read.
        private void DrawScaled(Rect body)
        {
            float scale = TextScale;
            // Scales within 5% of 1 are drawn directly, skipping the matrix and mouse remapping.
            if (scale < 1.05f && scale > 0.95f)
            {
                DrawActive(body);
                return;
            }

            Event current = Event.current;
            Vector2 realMouse = current != null ? current.mousePosition : Vector2.zero;
            if (current != null)
            {
                Vector2 origin = new Vector2(body.x, body.y);
                // Mouse input is mapped into the scaled space by dividing its offset from the
                // body's top-left by the scale. At scale 1.5 with the body at x=100, a real x of
                // 250 becomes 100 + 150/1.5 = 200, so hover checks in Button line up with the
                // scaled rects.
                current.mousePosition = origin + (realMouse - origin) / scale;
            }

            Matrix4x4 previous = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(body.x, body.y));
            try
            {
                // The rect is shrunk by the scale so it covers exactly the body once scaled: a
                // 600px-wide body at 1.5 is handed to the tab as 400 units.
                DrawActive(new Rect(body.x, body.y, body.width / scale, body.height / scale));
            }
            finally
            {
                // Restored in finally so an exception inside the tab cannot leave the matrix or
                // mouse position altered for later GUI code.
                GUI.matrix = previous;
                if (current != null)
                {
                    current.mousePosition = realMouse;
                }
            }
        }

        private bool Button(Rect rect, string text, Color textColor)
        {
            return Button(rect, text, textColor, ColTab, ColInner);
        }

        /// <summary>
        /// Paints its own look, then places an invisible GUI.Button on the same rect to detect the
        /// click. On hover the background is brightened by 25% and the border turns gold.
        /// </summary>
        private bool Button(Rect rect, string text, Color textColor, Color background, Color border)
        {
            bool hover = rect.Contains(Event.current != null ? Event.current.mousePosition : Vector2.zero);
            DrawBox(rect, hover ? background * 1.25f : background, hover ? ColGold : border, 1f);
            GUI.Label(rect, text, Style(13, true, TextAnchor.MiddleCenter, textColor));
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private void DrawTabs(Rect bar)
        {
            if (s_tabs.Count == 0)
            {
                GUI.Label(bar, "No boards have registered yet.", Style(13, false, TextAnchor.MiddleLeft, ColMuted));
                return;
            }

            s_index = Mathf.Clamp(s_index, 0, s_tabs.Count - 1);
            float gap = 4f;
            // Each tab gets an equal share of the bar after gaps, capped at 180px. A 1000px bar
            // with three tabs gives min(180, 992/3 ≈ 330.7) = 180.
            float width = Mathf.Min(180f, (bar.width - gap * (s_tabs.Count - 1)) / s_tabs.Count);
            for (int i = 0; i < s_tabs.Count; i++)
            {
                Rect tab = new Rect(bar.x + i * (width + gap), bar.y, width, bar.height);
                bool active = i == s_index;
                if (Button(tab, s_tabs[i].Title, active ? ColGold : ColWhite, active ? ColTabOn : ColTab, active ? ColBorder : ColInner))
                {
                    s_index = i;
                    // Picking a tab clears yield, so the full window comes back.
                    s_yield = false;
                }
            }
        }

        private void DrawActive(Rect body)
        {
            if (s_tabs.Count == 0)
            {
                GUI.Label(body, "Sea Route, TradeWind, Blue Collar, and Bounties appear here when those mods are loaded.", Style(14, false, TextAnchor.UpperLeft, ColMuted));
                return;
            }

            s_index = Mathf.Clamp(s_index, 0, s_tabs.Count - 1);
            // An exception from a tab's callback is caught and logged on each draw that throws, so
            // one broken tab shows a message instead of breaking the whole board.
            try
            {
                s_tabs[s_index].Draw(body);
            }
            catch (Exception ex)
            {
                GUI.Label(body, "This tab hit an error. See the BepInEx log.", Style(14, false, TextAnchor.UpperLeft, ColMuted));
                CyvaTraPlugin.Log?.LogWarning("ELVOTIA board tab '" + s_tabs[s_index].Id + "' failed: " + ex.Message);
            }
        }

        private void DrawRect(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, m_white);
            GUI.color = previous;
        }

        private void DrawBorder(Rect rect, Color color, float thickness)
        {
            DrawRect(new Rect(rect.x, rect.y, rect.width, thickness), color);
            DrawRect(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            // The top and bottom strips span the full width; the side strips are shortened by
            // twice the thickness so the corners are not painted twice.
            DrawRect(new Rect(rect.x, rect.y + thickness, thickness, rect.height - thickness * 2f), color);
            DrawRect(new Rect(rect.xMax - thickness, rect.y + thickness, thickness, rect.height - thickness * 2f), color);
        }

        private void DrawBox(Rect rect, Color background, Color border, float thickness)
        {
            DrawRect(rect, background);
            if (thickness > 0f)
            {
                DrawBorder(rect, border, thickness);
            }
        }

        private static GUIStyle Style(int size, bool bold, TextAnchor anchor, Color color)
        {
            // Colour enters the key at two decimals with alpha left out, so colours that differ
            // only in alpha, or below the second decimal, share one cached style.
            string key = size + ":" + (bold ? 1 : 0) + ":" + (int)anchor + ":" + color.r.ToString("F2") + color.g.ToString("F2") + color.b.ToString("F2");
            if (!s_styles.TryGetValue(key, out GUIStyle style))
            {
                // Copied from the current skin's label on first use, which needs GUI.skin and so
                // must happen inside OnGUI.
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    alignment = anchor,
                    clipping = TextClipping.Clip
                };
                style.normal.textColor = color;
                style.hover.textColor = color;
                style.active.textColor = color;
                s_styles[key] = style;
            }

            return style;
        }

        private static int IndexOf(string id)
        {
            // A linear, case-insensitive search returning -1 when no tab matches; Open treats -1
            // as failure.
            for (int i = 0; i < s_tabs.Count; i++)
            {
                if (string.Equals(s_tabs[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private static void SortTabs()
        {
            // Sorts by ascending Order, with ties broken by case-insensitive Title. List.Sort is
            // not stable, so tabs equal on both can trade places.
            s_tabs.Sort(delegate (Tab a, Tab b)
            {
                if (a.Order != b.Order)
                {
                    return a.Order.CompareTo(b.Order);
                }

                return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    /// <summary>Keeps the game's own input systems out of the way while the board is open.</summary>
    internal static class HallInput
    {
        /// <summary>
        /// While the board is open, this postfix forces the game's inventory-style check to true;
        /// otherwise it leaves the game's own result unchanged.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        [HarmonyPostfix]
        public static void InInventoryEtc(ref bool __result)
        {
            if (HallBoard.IsOpen)
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        public static bool PlayerTakeInput(ref bool __result)
        {
            // While the board is open, this prefix skips the original and returns false; returning
            // true lets the original run when the board is closed.
            if (!HallBoard.IsOpen)
            {
                return true;
            }

            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        public static bool ControllerTakeInput(ref bool __result)
        {
            // The same gate as for Player, applied to the controller's input check.
            if (!HallBoard.IsOpen)
            {
                return true;
            }

            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        public static void KeepCursorFree()
        {
            // Runs after the camera's mouse-capture update, so the free, visible cursor wins over
            // any lock applied there while the board is open.
            if (!HallBoard.IsOpen)
            {
                return;
            }

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
