/*
 * Checks the main menu widget that carries the logo and the list of active mods. It covers where
 * the widget attaches, its header count, name order, columns, background border and legend, and
 * the config switches that remove parts of it. The widget must disappear once a network root
 * exists and return once that root is gone. Names and Header read the widget's TextMeshPro texts,
 * and NoLights turns version lights off so the list builds without a package check.
 */
using System.Linq;
using System.Text.RegularExpressions;
using SampleMods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CyvaTra.Tests
{
    public class MainMenuTests
    {
        private const string NoLights = "[MainMenu]\nShowModVersions = false\n";

        internal static string[] Names(GameObject widget)
        {
            // Rich-text tags such as <color=...> are stripped, so names compare as plain text.
            return widget.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == "Name")
                .Select(t => Regex.Replace(t.text, "<[^>]*>", "")).ToArray();
        }

        private static string Header(GameObject widget)
        {
            return Find.Under(widget.transform, "ELVOTIAModListHeader").GetComponent<TextMeshProUGUI>().text;
        }

        [Fact]
        public void TheMenuCarriesTheLogoAndTheActiveElvotiaMods()
        {
            if (Isolated.Outside()) return;
            // LanternsMod is loaded but must not be listed, so only the three others count.
            using (var game = new Game(NoLights, typeof(PebbleMod), typeof(BrassEyeMod), typeof(BannersMod), typeof(LanternsMod)))
            {
                game.Host.Frame();
                GameObject widget = Find.Live("CyvaTraMainMenuWidget");
                Assert.Equal("GuiRoot", widget.transform.parent.name);
                // The widget sits under GuiRoot, offset 32 left and 24 down from its anchor.
                Assert.Equal(new Vector2(-32f, -24f), ((RectTransform)widget.transform).anchoredPosition);
                Image logo = Find.Under(widget.transform, "CyvaTraLogo").GetComponent<Image>();
                // The logo sprite uses a 16-pixel-wide texture at full opacity.
                Assert.Equal(16, logo.sprite.texture.width);
                Assert.Equal(1f, logo.color.a);
                Assert.Contains("ACTIVE ELVOTIA MODS", Header(widget));
                // The header shows the count 3 wrapped in its own color tag.
                Assert.Contains("<color=#9AA3AD>3</color>", Header(widget));
                Assert.Equal(new[] { "Banners", "Brass Eye", "Pebble" }, Names(widget));
                Assert.NotNull(Find.Under(widget.transform, "ELVOTIAModListCol_1"));
                Assert.Equal("Norse", Find.Under(widget.transform, "Name").GetComponent<TextMeshProUGUI>().font.name);
                Assert.NotNull(Find.Under(widget.transform, "GoldTop"));
                // With version lights off no legend is built, while the default background adds
                // the GoldTop border.
                Assert.Null(Find.Under(widget.transform, "LightLegend"));
                Assert.Contains("Main menu logo & active mod list attached to 'GuiRoot'.", game.Log);
            }
        }

        [Fact]
        public void KnownGuidsAndTheHubCountAndColumnsNeverOutnumberMods()
        {
            if (Isolated.Outside()) return;
            // Four columns are asked for but only two names are listed, so no Col_2 is created.
            // The hub lists itself as CyvaTra, TradeWind is listed and Lanterns is not.
            using (var game = new Game(NoLights + "IncludeHubInList = true\nModListColumns = 4\nShowModListBackground = false\n", typeof(TradeWindMod), typeof(LanternsMod)))
            {
                game.Host.Frame();
                GameObject widget = Find.Live("CyvaTraMainMenuWidget");
                Assert.Equal(new[] { "CyvaTra", "TradeWind" }, Names(widget));
                Assert.NotNull(Find.Under(widget.transform, "ELVOTIAModListCol_1"));
                Assert.Null(Find.Under(widget.transform, "ELVOTIAModListCol_2"));
                Assert.Null(Find.Under(widget.transform, "GoldTop"));
            }
        }

        [Fact]
        public void NothingAttachesWithBothSwitchesOff()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("[MainMenu]\nShowLogo = false\nShowActiveModList = false\n", typeof(PebbleMod)))
            {
                // A second of frames with both parts switched off must never create the widget.
                game.Host.Run(1f);
                Assert.Null(Find.Live("CyvaTraMainMenuWidget"));
            }
        }

        [Fact]
        public void TheWidgetGoesInGameAndComesBackOnTheMenu()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game(NoLights, typeof(PebbleMod)))
            {
                game.Host.Frame();
                Assert.NotNull(Find.Live("CyvaTraMainMenuWidget"));
                // The network root comes up while the menu is still there, as a world starts loading.
                var network = new GameObject("_NetworkRoot").AddComponent<ZNet>();
                game.Host.Frame();
                Assert.Null(Find.Live("CyvaTraMainMenuWidget"));
                // Destroying the network root counts as being back on the menu, and one frame
                // later the widget is rebuilt with the same list.
                Object.Destroy(network.gameObject);
                game.Host.Frame();
                GameObject widget = Find.Live("CyvaTraMainMenuWidget");
                Assert.Equal(new[] { "Pebble" }, Names(widget));
            }
        }
    }
}
