/*
 * Exercises the loopback web hub: its page and status JSON, a 404 for unknown paths, shutdown
 * together with the game, and the hammer placement page. A placement query is queued, drained on a
 * frame into the hammer's pose, and written to config. Queue drives the same path without HTTP by
 * calling QueueQuery, then DrainPose, then reading PoseJson, so the clamp, parse and preset rules
 * can be checked directly. The pose carries over between calls within one test.
 */
using System.IO;
using System.Net;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using SampleMods;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class HubTests
    {
        [Fact]
        public void TheHubServesItsPageAndStatusOnLoopback()
        {
            if (Isolated.Outside()) return;
            // The configured category holds quotes and a backslash, and the status must echo it
            // with those characters intact.
            using (var game = new Game("[General]\nCategoryName = \"ELV\\OTIA\"\n", typeof(PebbleMod)))
            {
                // Running frames gives the hub time to start listening before the requests.
                game.Host.Run(1.5f);
                string page = Http.Text("http://127.0.0.1:8782/");
                Assert.Contains("<title>ELVOTIA Hub</title>", page);
                Assert.Contains("nav.top{", page);
                Assert.Contains("<a class='here' href='http://127.0.0.1:8782/'>ELVOTIA Hub</a>", page);

                JObject status = JObject.Parse(Http.Text("http://127.0.0.1:8782/status"));
                Assert.Equal("\"ELV\\OTIA\"", (string)status["category"]);
                // PebbleMod supplies two pieces.
                Assert.Equal(2, (int)status["pieces"]);
                Assert.Equal(MyMods.Web.WebNav.Links.Length, ((JArray)status["mods"]).Count);
                foreach (JToken mod in status["mods"])
                {
                    // Each nav link is probed, and only the hub's own port answers during the
                    // test, so up must be true for 8782 and false for every other port.
                    Assert.Equal((int)mod["port"] == 8782, (bool)mod["up"]);
                }

                Assert.Equal(HttpStatusCode.NotFound, Http.Get("http://127.0.0.1:8782/nothing").StatusCode);
            }
            // Once Game is disposed the listener is closed, so a request to the same port must
            // fail.
            Assert.Throws<System.Net.Http.HttpRequestException>(() => Http.Get("http://127.0.0.1:8782/"));
        }

        [Fact]
        public void APoseSentToThePageMovesTheModelAndLandsInTheConfig()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                game.Host.EnterWorld();
                GameObject prefab = ItemManager.Instance.GetItem("ELVOTIA_Hammer").ItemPrefab;
                GameObject held = game.Host.Equip(prefab);
                Assert.Contains("ELVOTIA Hammer placement", Http.Text("http://127.0.0.1:8782/hammer"));

                // The reply reflects the new pose at once, but the model and config change only
                // after the next frame drains the queue.
                JObject reply = JObject.Parse(Http.Text("http://127.0.0.1:8782/hammer/apply?x=0.25&scale=1.5"));
                Assert.Equal(0.25f, (float)reply["x"]);
                Assert.Equal(1.5f, (float)reply["scale"]);
                game.Host.Frame();

                string config = File.ReadAllText(game.ConfigPath);
                Assert.Contains("PosX = 0.25\n", config.Replace("\r", ""));
                Assert.Contains("Scale = 1.5\n", config.Replace("\r", ""));
                // Both the prefab and the equipped copy must move, and fields the query did not
                // set keep their defaults, so z stays 0.206.
                foreach (GameObject hammer in new[] { prefab, held })
                {
                    Transform visual = Find.Under(hammer.transform, "elvotia_hammer_visual");
                    Assert.Equal(new Vector3(0.25f, 0f, 0.206f), visual.localPosition);
                    Assert.Equal(1.5f, visual.localScale.y);
                }
                Assert.Equal(reply.ToString(), JObject.Parse(Http.Text("http://127.0.0.1:8782/hammer/state")).ToString());
            }
        }

        private static JObject Queue(string query)
        {
            ELVOTIAHammer.QueueQuery(query);
            ELVOTIAHammer.DrainPose();
            return JObject.Parse(ELVOTIAHammer.PoseJson());
        }

        [Fact]
        public void TheQueryIsClampedParsedAndPreset()
        {
            if (Isolated.Outside()) return;
            using (new Game())
            {
                // Out-of-range values clamp to the limits: x 9 → 1.5, y -9 → -1.5, rx -500 → -180,
                // scale 0 → 0.05. A leading "?" is accepted.
                JObject pose = Queue("?x=9&y=-9&rx=-500&scale=0");
                Assert.Equal(1.5f, (float)pose["x"]);
                Assert.Equal(-1.5f, (float)pose["y"]);
                Assert.Equal(-180f, (float)pose["rx"]);
                Assert.Equal(0.05f, (float)pose["scale"]);

                // "0,5" and "nope" do not parse, so x keeps the 1.5 from the previous query and z
                // keeps 0.206.
                pose = Queue("x=0,5&z=nope");
                Assert.Equal(1.5f, (float)pose["x"]);
                Assert.Equal(0.206f, (float)pose["z"]);

                // A plus sign, whether literal or percent-encoded, is read as a sign, and a
                // repeated key takes its last value.
                Assert.Equal(0.5f, (float)Queue("x=+0.5")["x"]);
                Assert.Equal(0.75f, (float)Queue("x=%2B0.75")["x"]);
                Assert.Equal(0.2f, (float)Queue("x=0.1&x=0.2")["x"]);

                pose = Queue("preset=back");
                Assert.Equal(new[] { 0f, 0f, -0.206f, -90f, 0f, 0f, 0.6f }, Values(pose));
                // A preset overrides the other keys in the same query, so x=1 is ignored, and an
                // unknown preset name gives the front pose with ry 180.
                pose = Queue("preset=anything&x=1");
                Assert.Equal(new[] { 0f, 0f, 0.206f, -90f, 180f, 0f, 0.6f }, Values(pose));
            }
        }

        private static float[] Values(JObject pose)
        {
            return new[] { (float)pose["x"], (float)pose["y"], (float)pose["z"], (float)pose["rx"], (float)pose["ry"], (float)pose["rz"], (float)pose["scale"] };
        }
    }
}
