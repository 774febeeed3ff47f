using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class BoardTests
    {
        // A tap holds the key for one frame and lets it up for the next.
        private static void Tap(Game game, KeyCode key)
        {
            EngineLoop.Press(key);
            game.Host.Frame();
            EngineLoop.Release(key);
            game.Host.Frame();
        }

        private static void Click(Game game, float x, float y)
        {
            // Step substitutes a repaint only when Event.current is null, and it clears
            // Event.current after OnGUI, so this mouse-down is seen by the OnGUI calls of exactly
            // one frame.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) };
            game.Host.Frame();
        }

        [Fact]
        public void AltTOpensTheBoardWhichDrawsItsTabsAndTakesTheInput()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                var bodies = new List<Rect>();
                HallBoard.Register("bounties", "Bounties", 1, body => GUI.Label(body, "stale draw", GUIStyle.none));
                // This registers a second tab whose id differs only in case. The asserts below
                // expect this later registration to be the one hosted under "bounties", and the
                // first one's "stale draw" never to appear.
                HallBoard.Register("Bounties", "Hunts", 1, body => { bodies.Add(body); GUI.Label(body, "bounty list", GUIStyle.none); });
                Player player = game.Host.EnterWorld();
                var controller = player.GetComponent<PlayerController>();
                // LeftAlt stays held from here on, so each T tap below is an Alt+T.
                EngineLoop.Press(KeyCode.LeftAlt);
                game.Host.Frame();
                Assert.True(player.TookInput);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

                Tap(game, KeyCode.T);
                Assert.True(HallBoard.IsOpen);
                Assert.True(HallBoard.IsHosting("bounties"));
                Assert.Equal(new Rect(204f, 198f, 1512f, 762f), bodies[0]);
                Assert.Contains("ELVOTIA", GUI.Drawn);
                Assert.Contains("Hunts", GUI.Drawn);
                Assert.Contains("bounty list", GUI.Drawn);
                Assert.DoesNotContain("stale draw", GUI.Drawn);
                Assert.False(player.TookInput);
                Assert.False(controller.TookInput);
                Assert.True(controller.InInventory);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);

                Tap(game, KeyCode.T);
                Assert.False(HallBoard.IsOpen);
                game.Host.Run(0.5f);
                Assert.True(player.TookInput);
                Assert.True(controller.TookInput);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
        }

        [Fact]
        public void TheBoardOpensOnlyForALivePlayerWithNothingElseUp()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                HallBoard.Register("bounties", "Bounties", 1, body => { });
                EngineLoop.Press(KeyCode.LeftAlt);
                Tap(game, KeyCode.T);
                Assert.False(HallBoard.IsOpen);

                Player player = game.Host.EnterWorld();
                var refusals = new System.Action<bool>[]
                {
                    on => Menu.Shown = on, on => Console.Shown = on, on => InventoryGui.Shown = on, on => Minimap.TextInput = on,
                    on => Chat.instance = on ? new Chat { m_dialogShown = true } : null, on => GUIUtility.keyboardControl = on ? 7 : 0
                };
                foreach (System.Action<bool> refusal in refusals)
                {
                    refusal(true);
                    Tap(game, KeyCode.T);
                    Assert.False(HallBoard.IsOpen);
                    refusal(false);
                }

                Assert.False(HallBoard.Open("no-such-tab"));
                // This checks both sides of the health rule: Open refuses at zero health, and a
                // board that is already open closes on the next frame once health drops to zero.
                player.m_health = 0f;
                Assert.False(HallBoard.Open("bounties"));
                player.m_health = 100f;
                Assert.True(HallBoard.Open("bounties"));
                player.m_health = 0f;
                game.Host.Frame();
                Assert.False(HallBoard.IsOpen);
                player.m_health = 100f;
                Assert.True(HallBoard.Open(null));
                Menu.Shown = true;
                game.Host.Frame();
                Assert.False(HallBoard.IsOpen);
            }
        }

        [Fact]
        public void EscapeFirstDropsFocusAndWaitsForAYieldingOrHoldingTab()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                // A tab with a sub-menu of its own closes it on Escape in its OnGUI and holds the key.
                bool subMenu = false;
                HallBoard.Register("bounties", "Bounties", 1, body =>
                {
                    if (subMenu && Input.GetKeyDown(KeyCode.Escape)) { subMenu = false; HallBoard.HoldEscape(); }
                });
                game.Host.EnterWorld();
                HallBoard.Open("bounties");

                // A field holds keyboard focus here. The first Escape is expected only to clear
                // that focus and leave the board open.
                GUIUtility.keyboardControl = 3;
                Tap(game, KeyCode.Escape);
                Assert.True(HallBoard.IsOpen);
                Assert.Equal(0, GUIUtility.keyboardControl);

                HallBoard.SetYield(true);
                Tap(game, KeyCode.Escape);
                Assert.True(HallBoard.IsOpen);
                HallBoard.SetYield(false);

                subMenu = true;
                Tap(game, KeyCode.Escape);
                Assert.False(subMenu);
                Assert.True(HallBoard.IsOpen);

                Tap(game, KeyCode.Escape);
                Assert.False(HallBoard.IsOpen);
            }
        }

        [Fact]
        public void TheHeaderSizesTheTextAndTheWindowAndDragsIt()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                var bodies = new List<Rect>();
                HallBoard.Register("bounties", "Bounties", 1, body => bodies.Add(body));
                game.Host.EnterWorld();
                HallBoard.Open("bounties");
                CyvaTraPlugin.HallFontPercent.Value = 150;
                // The asserts expect two clicks at x 1666 to take the value from 150 to 160 and no
                // further, and two clicks at x 1578 to take it from 90 to 80.
                Click(game, 1666f, 134f);
                Click(game, 1666f, 134f);
                Assert.Equal(160, CyvaTraPlugin.HallFontPercent.Value);
                Assert.Contains("160%", GUI.Drawn);
                CyvaTraPlugin.HallFontPercent.Value = 90;
                Click(game, 1578f, 134f);
                Click(game, 1578f, 134f);
                Assert.Equal(80, CyvaTraPlugin.HallFontPercent.Value);
                CyvaTraPlugin.HallFontPercent.Value = 100;

                Assert.Contains("30%", GUI.Drawn);
                Click(game, 1534f, 134f);
                game.Host.Frame();
                Assert.Contains("80%", GUI.Drawn);
                // At 80 percent, the body is expected to start at x 28. The drag below moves the
                // mouse 200 pixels to the right, and the body's x goes from 28 to 228 by the same
                // amount.
                Assert.Equal(new Rect(28f, 106f, 552f, 946f), bodies[bodies.Count - 1]);

                Click(game, 100f, 40f);
                Event.current = new Event { type = EventType.MouseDrag, mousePosition = new Vector2(300f, 40f) };
                game.Host.Frame();
                Assert.Equal(228f, bodies[bodies.Count - 1].x);

                Click(game, 598f, 38f);
                game.Host.Frame();
                Assert.Contains("30%", GUI.Drawn);
            }
        }

        [Fact]
        public void NoBoardWhenTheHallIsSwitchedOff()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("[Hall]\nEnableHall = false\n"))
            {
                game.Host.EnterWorld();
                Assert.Null(Object.FindFirstObjectByType<HallBoard>());
                Assert.False(HallBoard.Open(null));
                // A null patch info means no Harmony patch was applied to InInventoryEtc while the
                // hall is disabled.
                Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerController), "InInventoryEtc")));
            }
        }
    }
}
