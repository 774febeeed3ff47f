/*
 * Checks that pieces from listed mods move onto one shared build category within a time window
 * after start, with crafting station and usage set according to the config. It also checks that
 * the hammer's category labels are refreshed when the player spawns. Piece looks prefabs up
 * through PrefabManager, and Shared asks PieceManager for the ELVOTIA category so its id can be
 * compared. RoutedPieceCount is the plug-in's running total.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using SampleMods;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class RoutingTests
    {
        private static Piece Piece(string prefab) { return PrefabManager.Instance.GetPrefab(prefab).GetComponent<Piece>(); }
        private static Piece.PieceCategory Shared { get { return PieceManager.Instance.AddPieceCategory("ELVOTIA"); } }

        [Fact]
        public void ListedModsPiecesMoveOntoTheSharedCategory()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("", typeof(PebbleMod), typeof(BrassEyeMod), typeof(LanternsMod)))
            {
                // Routing happens on a pass after start, so time is run before checking.
                game.Host.Run(1.5f);
                foreach (string prefab in new[] { "pebble_cart", "pebble_post", "brasseye_lens" })
                {
                    Assert.Equal(Shared, Piece(prefab).m_category);
                    // With the default config the station is cleared and usage is set to 1.
                    Assert.True(Piece(prefab).m_craftingStation == null);
                    Assert.Equal(1, Piece(prefab).m_usage);
                }
                // The lantern comes from a mod that is not listed, so it keeps its category and
                // station.
                Assert.Equal(global::Piece.PieceCategory.Furniture, Piece("lantern").m_category);
                Assert.True(Piece("lantern").m_craftingStation != null);
                Assert.Equal(3, CyvaTraPlugin.RoutedPieceCount);
                Assert.Contains("CyvaTra: routed 3 pieces into 'ELVOTIA' (id=" + (int)Shared + ").", game.Log);
                Assert.Contains("com.elvotia.pebble=2", game.Log);
                // A listed mod with no pieces still appears in the breakdown, with 0.
                Assert.Contains("com.elvotia.brasseye=1, com.elvotia.trophyspike=0", game.Log);
                Assert.Contains("ELVOTIA", game.Host.HammerTable.m_categoryLabels);
            }
        }

        [Fact]
        public void AStrayOnTheSharedCategoryCountsOnEveryPass()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("", typeof(PebbleMod), typeof(BannersMod)))
            {
                // Several passes run in 3.5 s. The two pebble pieces plus the one Banners piece
                // already on the shared category give a total of 3, logged as one "routed" line.
                game.Host.Run(3.5f);
                Assert.Equal(3, CyvaTraPlugin.RoutedPieceCount);
                Assert.Single(game.Log.Split('\n').Where(line => line.Contains("CyvaTra: routed")));
                Assert.Contains("com.elvotia.pebble=2", game.Log);
                Assert.Contains(" | hammer-only=1", game.Log);
            }
        }

        [Fact]
        public void ExclusiveCategoryClearsUsageAndUnlockOffKeepsTheStation()
        {
            if (Isolated.Outside()) return;
            // ExclusiveCategory sets usage to 0, and UnlockByDefault off leaves the station in
            // place.
            using (var game = new Game("[General]\nExclusiveCategory = true\nUnlockByDefault = false\n", typeof(PebbleMod)))
            {
                game.Host.Run(1f);
                Assert.Equal(Shared, Piece("pebble_cart").m_category);
                Assert.Equal(0, Piece("pebble_cart").m_usage);
                Assert.True(Piece("pebble_cart").m_craftingStation != null);
            }
        }

        [Fact]
        public void PiecesAddedLaterArePickedUpOnlyInsideTheWindow()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("", typeof(PebbleMod)))
            {
                var pebble = (PebbleMod)Chainloader.PluginInfos["com.elvotia.pebble"].Instance;
                // A piece added about 30 s in is still routed, and the total becomes 3. One added
                // about 61.5 s in stays Misc, and the total does not change.
                game.Host.Run(30f);
                Piece late = pebble.AddPiece("pebble_late");
                game.Host.Run(1.5f);
                Assert.Equal(Shared, late.m_category);
                Assert.Contains("routed 3 pieces", game.Log);

                game.Host.Run(30f);
                Piece tooLate = pebble.AddPiece("pebble_too_late");
                game.Host.Run(2f);
                Assert.Equal(global::Piece.PieceCategory.Misc, tooLate.m_category);
                Assert.DoesNotContain("routed 4 pieces", game.Log);
            }
        }

        [Fact]
        public void TheSpawnRefreshesTheCategoriesThreeTimes()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("", typeof(PebbleMod)))
            {
                PieceTable table = game.Host.HammerTable;
                game.Host.Run(1f);
                table.m_categoryLabels.Clear();
                // Labels are cleared before each step, so only a fresh refresh can put ELVOTIA
                // back.
                game.Host.EnterWorld();
                game.Host.Frame();
                Assert.Contains("ELVOTIA", table.m_categoryLabels);
                // The paired Run calls show that the second and third refreshes each come more
                // than 1.5 s but at most 2.1 s after the previous check.
                for (int refresh = 2; refresh <= 3; refresh++)
                {
                    table.m_categoryLabels.Clear();
                    game.Host.Run(1.5f);
                    Assert.Empty(table.m_categoryLabels);
                    game.Host.Run(0.6f);
                    Assert.Contains("ELVOTIA", table.m_categoryLabels);
                }
                table.m_categoryLabels.Clear();
                // After the third refresh, no further refresh arrives within five seconds.
                game.Host.Run(5f);
                Assert.Empty(table.m_categoryLabels);
            }
        }
    }
}
