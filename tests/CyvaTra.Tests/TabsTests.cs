/*
 * Checks how the ELVOTIA hammer groups build pieces into tabs. Play loads the Pebble, Brass Eye
 * and Banners sample mods, runs the host for 1.5, enters the world and equips the ELVOTIA hammer.
 * The tests then read ELVOTIAHammer.Table and the captured log. Each test returns early when
 * Isolated.Outside() is true. The last test calls DisplayName and CategoryFor through reflection
 * and reads s_nameByGuid.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using SampleMods;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class TabsTests
    {
        private static Piece Piece(string prefab) { return PrefabManager.Instance.GetPrefab(prefab).GetComponent<Piece>(); }

        private static Piece.PieceCategory Tab(string label)
        {
            // Relies on m_categoryLabels and m_categories being parallel lists, so a label's index
            // is also its category's index.
            return ELVOTIAHammer.Table.m_categories[ELVOTIAHammer.Table.m_categoryLabels.IndexOf(label)];
        }

        private static Game Play()
        {
            // The mods load as Pebble, Brass Eye, Banners, but the tabs are expected in label
            // order. Sorting by GUID would give Brass Eye, Pebble, Banners, so that is not the
            // order tested.
            var game = new Game("", typeof(PebbleMod), typeof(BrassEyeMod), typeof(BannersMod));
            game.Host.Run(1.5f);
            game.Host.EnterWorld();
            game.Host.Equip(ItemManager.Instance.GetItem("ELVOTIA_Hammer").ItemPrefab);
            return game;
        }

        [Fact]
        public void TheElvotiaHammerShowsOneTabPerModAndTheVanillaHammerTheSharedOne()
        {
            if (Isolated.Outside()) return;
            using (Game game = Play())
            {
                Assert.Equal(new[] { "Banners", "Brass Eye", "Pebble" }, ELVOTIAHammer.Table.m_categoryLabels);
                Assert.Equal(Tab("Pebble"), Piece("pebble_cart").m_category);
                // pebble_cart was added as Misc and pebble_post as Furniture, yet both must sit on
                // the Pebble tab. Tabs follow the owning mod, not the category a piece was added
                // with.
                Assert.Equal(Tab("Pebble"), Piece("pebble_post").m_category);
                Assert.Equal(Tab("Brass Eye"), Piece("brasseye_lens").m_category);
                // BannersMod placed banner_gold on the shared ELVOTIA category itself, yet here it
                // still gets its own tab.
                Assert.Equal(Tab("Banners"), Piece("banner_gold").m_category);
                Assert.Equal(ELVOTIAHammer.Table.m_categories[0], ELVOTIAHammer.Table.GetSelectedCategory());
                // The totals add up from the tabs: Banners 1 + Brass Eye 1 + Pebble 2 = 4 pieces
                // in 3 categories.
                Assert.Contains("ELVOTIA Hammer: 4 pieces in 3 categories. Banners=1, Brass Eye=1, Pebble=2", game.Log);

                game.Host.Equip(game.Host.Hammer);
                // With the vanilla hammer equipped, every piece must be back on the ELVOTIA
                // category, whatever category it had on the ELVOTIA hammer.
                Piece.PieceCategory shared = PieceManager.Instance.AddPieceCategory("ELVOTIA");
                foreach (string prefab in new[] { "pebble_cart", "pebble_post", "brasseye_lens", "banner_gold" })
                {
                    Assert.Equal(shared, Piece(prefab).m_category);
                }
                Assert.Contains("ELVOTIA", game.Host.HammerTable.m_categoryLabels);
            }
        }

        [Fact]
        public void ADestroyedPieceLeavesTheTabs()
        {
            if (Isolated.Outside()) return;
            using (Game game = Play())
            {
                Object.Destroy(Piece("brasseye_lens").gameObject);
                // Equipping again makes the table get built again after the piece is gone.
                game.Host.Equip(ItemManager.Instance.GetItem("ELVOTIA_Hammer").ItemPrefab);
                // Brass Eye loses its only piece, so its tab disappears. The count becomes Banners
                // 1 + Pebble 2 = 3 pieces in 2 categories.
                Assert.Equal(new[] { "Banners", "Pebble" }, ELVOTIAHammer.Table.m_categoryLabels);
                Assert.Contains("ELVOTIA Hammer: 3 pieces in 2 categories. Banners=1, Pebble=2", game.Log);
            }
        }

        [Fact]
        public void TabNamesComeFromTheModAndStayDistinct()
        {
            if (Isolated.Outside()) return;
            // Only PebbleMod is loaded, and no world is entered. These checks call the naming
            // methods directly.
            using (new Game("", typeof(PebbleMod)))
            {
                Assert.Equal("Pebble", Private.Call(typeof(ELVOTIAHammer), "DisplayName", "com.elvotia.pebble"));
                Assert.Equal("Boats", Private.Call(typeof(ELVOTIAHammer), "DisplayName", "author.Boats"));
                // A GUID that ends in a dot comes back unchanged.
                Assert.Equal("author.", Private.Call(typeof(ELVOTIAHammer), "DisplayName", "author."));

                var first = (Piece.PieceCategory)Private.Call(typeof(ELVOTIAHammer), "CategoryFor", "one.Boats");
                // Both GUIDs end in Boats. The one asked for first keeps the bare name and the
                // second becomes "Boats 2", so the order of these calls decides which gets the
                // suffix.
                var second = (Piece.PieceCategory)Private.Call(typeof(ELVOTIAHammer), "CategoryFor", "two.Boats");
                Private.Call(typeof(ELVOTIAHammer), "CategoryFor", "com.someone.Elvotia");
                var names = Private.Get<Dictionary<string, string>>(typeof(ELVOTIAHammer), "s_nameByGuid");
                Assert.Equal("Boats", names["one.Boats"]);
                Assert.Equal("Boats 2", names["two.Boats"]);
                Assert.NotEqual(first, second);
                // A GUID ending in Elvotia is expected to get "Elvotia pieces" rather than the
                // bare segment.
                Assert.Equal("Elvotia pieces", names["com.someone.Elvotia"]);
                // Asking again for the same GUID must return the category it got the first time,
                // not a new one.
                Assert.Equal(first, Private.Call(typeof(ELVOTIAHammer), "CategoryFor", "one.Boats"));
            }
        }
    }
}
