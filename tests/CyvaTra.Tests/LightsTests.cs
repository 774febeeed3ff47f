/*
 * Checks the main menu's per-mod version lights against a local package API server. It covers the
 * current, update and unpublished colors, field-by-field version comparison, a package alias, and
 * the stop after repeated failures. Lights pumps frames while the background check runs, then
 * reads the color of each row's "Light" image in the widget's name order. Expected colors come
 * from MainMenuLogo's private color fields, so the tests follow whatever values those hold.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PackageApi;
using SampleMods;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CyvaTra.Tests
{
    public class LightsTests
    {
        private static Color Light(string name) { return Private.Get<Color>(typeof(MainMenuLogo), name); }

        // Frames go on while the worker asks the package API, until the summary is logged.
        private static Color[] Lights(Game game)
        {
            // Runs at most 400 frames of 25 ms, about ten seconds, before giving up. The extra
            // frame after the loop lets the main thread apply the last results.
            for (int i = 0; i < 400 && !game.Log.Contains("CyvaTra: mod lights") && !game.Log.Contains("check stopped"); i++)
            {
                game.Host.Frame();
                Thread.Sleep(25);
            }
            game.Host.Frame();
            return Find.Live("CyvaTraMainMenuWidget").GetComponentsInChildren<Image>()
                .Where(i => i.name == "Light" && i.transform.parent.name == "Row").Select(i => i.color).ToArray();
        }

        /// <summary>
        /// Points the menu at the test server through the PackageApiUrl key.
        /// </summary>
        private static string Api(PackageApiServer server) { return "[MainMenu]\nPackageApiUrl = " + server.BaseUrl + "\n"; }

        [Fact]
        public void EachModsLightTellsWhetherItIsCurrent()
        {
            if (Isolated.Outside()) return;
            var published = new Dictionary<string, string> { { "Pebble", "1.2.3" }, { "BrassEye", "2.1.0" } };
            // The server answers under the given path prefix with these versions, and a mod
            // missing from the dictionary counts as unpublished.
            using (var server = new PackageApiServer(Http.FreePort(), "/api/experimental/package/ELVOTIA/", published))
            using (var game = new Game(Api(server), typeof(PebbleMod), typeof(BrassEyeMod), typeof(BannersMod)))
            {
                Color[] lights = Lights(game);
                Assert.Equal(new[] { "Banners", "Brass Eye", "Pebble" }, MainMenuTests.Names(Find.Live("CyvaTraMainMenuWidget")));
                // Names sort alphabetically, so the lights map as follows: Banners (not published)
                // is unpublished, Brass Eye (2.0.0 installed, 2.1.0 published) is update, and
                // Pebble (1.2.3 on both sides) is current.
                Assert.Equal(new[] { Light("LightUnpublished"), Light("LightUpdate"), Light("LightCurrent") }, lights);
                Assert.Contains("CyvaTra: mod lights — 1 current, 1 update, 1 not on Thunderstore. Newer on Thunderstore: Brass Eye (have 2.0.0)", game.Log);
                Assert.NotNull(Find.Live("Not published"));
            }
        }

        [Fact]
        public void VersionsCompareByFieldTheAliasNamesThePackageAndNoVersionIsUnpublished()
        {
            if (Isolated.Outside()) return;
            // 1.2.10 against an installed 1.2.3 must count as an update, which a plain string
            // compare would miss. A null version counts as not on Thunderstore, and DrakkarMod is
            // looked up as LandDrakkar.
            var published = new Dictionary<string, string> { { "Pebble", "1.2.10" }, { "BrassEye", "two" }, { "LandDrakkar", "0.9.0" }, { "TradeWind", null } };
            using (var server = new PackageApiServer(Http.FreePort(), "/api/", published))
            using (var game = new Game(Api(server), typeof(PebbleMod), typeof(BrassEyeMod), typeof(DrakkarMod), typeof(TradeWindMod)))
            {
                Color[] lights = Lights(game);
                Assert.Equal(new[] { Light("LightCurrent"), Light("LightCurrent"), Light("LightUpdate"), Light("LightUnpublished") }, lights);
                Assert.Contains("2 current, 1 update, 1 not on Thunderstore. Newer on Thunderstore: Pebble (have 1.2.3)", game.Log);
            }
        }

        [Fact]
        public void TheCheckStopsAfterFourFailuresInARow()
        {
            if (Isolated.Outside()) return;
            // A free port with nothing listening makes every request fail.
            string closed = "[MainMenu]\nPackageApiUrl = http://127.0.0.1:" + Http.FreePort() + "/\n";
            using (var game = new Game(closed, typeof(PebbleMod), typeof(BrassEyeMod), typeof(DrakkarMod), typeof(TradeWindMod), typeof(BannersMod)))
            {
                Color[] lights = Lights(game);
                // All five lights keep the pending color because no check finished, and no summary
                // is logged.
                Assert.Equal(Enumerable.Repeat(Light("LightPending"), 5), lights);
                Assert.Contains("CyvaTra: Thunderstore version check stopped after repeated failures. Lights left dim are unchecked.", game.Log);
                Assert.DoesNotContain("mod lights", game.Log);
            }
        }
    }
}
