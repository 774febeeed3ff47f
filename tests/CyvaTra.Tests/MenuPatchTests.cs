/*
 * Checks two patches around the build menu. Search terms are rebuilt from a piece's name and its
 * cost items. Pieces with a missing name, cost list, cost slot or item data are repaired before
 * the player's requirement check reads them. NewPiece builds bare Piece objects from a prefab
 * name, a display token and costs, and Item fetches registered item prefabs.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class MenuPatchTests
    {
        private static ItemDrop Item(string prefab) { return PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>(); }

        private static Piece NewPiece(string prefab, string name, params Piece.Requirement[] costs)
        {
            Piece piece = new GameObject(prefab).AddComponent<Piece>();
            piece.m_name = name;
            piece.m_resources = costs;
            return piece;
        }

        [Fact]
        public void SearchTermsComeFromThePieceNameAndItsCosts()
        {
            if (Isolated.Outside()) return;
            using (new Game())
            {
                var button = new GameObject("button").AddComponent<BuildUiPieceButton>();
                button.Piece = NewPiece("woodwall2", "$piece_woodwall",
                    new Piece.Requirement { m_resItem = Item("Wood") }, new Piece.Requirement { m_resItem = Item("FineWood") });
                // A leftover term must be cleared by the refresh rather than kept.
                button.LocalizedSearchTerms.Add("stale");
                button.RefreshSearchTerm();
                // The token $piece_woodwall yields "woodwall" rather than the prefab name
                // woodwall2, followed by each cost item's lowercased name.
                Assert.Equal(new[] { "woodwall", "wood", "finewood" }, button.LocalizedSearchTerms);
            }
        }

        [Fact]
        public void BrokenPiecesAreRepairedBeforeTheGameReadsTheirCosts()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                Player player = game.Host.EnterWorld();
                ItemDrop broken = new GameObject("BrokenItem").AddComponent<ItemDrop>();
                // An item whose item data is null, used to test a cost that cannot be read.
                broken.m_itemData = null;

                Piece noName = NewPiece("piece_noname", "");
                Piece noCosts = NewPiece("piece_nocosts", "$piece_a", null);
                // One real slot asking for zero Wood, and one null slot.
                Piece emptySlot = NewPiece("piece_emptyslot", "$piece_b", new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 0 }, null);
                Piece noData = NewPiece("piece_nodata", "$piece_c", new Piece.Requirement { m_resItem = broken });

                // Each check must pass after repair: an empty name takes the prefab name, and a
                // null cost list becomes empty. A null slot gets a requirement with no item, and a
                // cost whose item has no data loses its item.
                Assert.True(player.HaveRequirements(noName, Player.RequirementMode.CanBuild));
                Assert.Equal("piece_noname", noName.m_name);
                Assert.True(player.HaveRequirements(noCosts, Player.RequirementMode.CanBuild));
                Assert.Empty(noCosts.m_resources);
                Assert.True(player.HaveRequirements(emptySlot, Player.RequirementMode.CanBuild));
                Assert.Null(emptySlot.m_resources[1].m_resItem);
                Assert.True(player.HaveRequirements(noData, Player.RequirementMode.CanBuild));
                Assert.Null(noData.m_resources[0].m_resItem);
                // A second check on an already repaired piece logs nothing more, so five checks
                // leave exactly four warnings, in order.
                Assert.True(player.HaveRequirements(noData, Player.RequirementMode.CanBuild));

                string[] warnings = game.Log.Split('\n').Where(l => l.Contains("ELVOTIA Hammer: '")).ToArray();
                Assert.Equal(4, warnings.Length);
                Assert.Contains("'piece_noname' has no name", warnings[0]);
                Assert.Contains("'$piece_a' has no cost list", warnings[1]);
                Assert.Contains("'$piece_b' has an empty cost slot", warnings[2]);
                Assert.Contains("'$piece_c' dropped a cost whose item 'BrokenItem' has no item data", warnings[3]);
            }
        }
    }
}
