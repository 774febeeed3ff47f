/*
 * Checks the config file written at start. Every expected key must appear exactly once, and edited
 * values must take effect. An out-of-range FontPercent comes back as 160 in both the setting and
 * the file. With Enabled false the keys are still written, but no hub, routing, hammer, patch,
 * hall board or menu widget appears.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The 32 keys across all sections. AssertEveryKey fails if any key is missing or if the
        /// file holds any other setting line.
        /// </summary>
        private static readonly string[] Keys =
        {
            "Enabled", "CategoryName", "UnlockByDefault", "ExclusiveCategory", "EnableElvotiaHammer", "EnableWebHub", "WebPort",
            "EnableHall", "HallKey", "FontPercent", "ShowLogo", "ShowActiveModList", "ShowModVersions", "PackageApiUrl",
            "IncludeHubInList", "ShowModListBackground", "ModListColumns", "MaxItemsPerColumn", "LogoSize", "LogoRightMargin",
            "LogoTopMargin", "LogoOpacity", "ModListFontSize", "ModListColumnWidth", "ModListLineSpacing",
            "PosX", "PosY", "PosZ", "RotX", "RotY", "RotZ", "Scale"
        };

        private static void AssertEveryKey(string configText)
        {
            // Matching "\n" + key + " = " ties each key to the start of a line, so "Enabled"
            // cannot match inside EnableWebHub. The count then skips lines starting with "#",
            // which are the description comments.
            foreach (string key in Keys) Assert.Contains("\n" + key + " = ", configText);
            Assert.Equal(Keys.Length, configText.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        }

        [Fact]
        public void EveryKeyIsWrittenAndEditedValuesTakeEffectAtStart()
        {
            if (Isolated.Outside()) return;
            // FontPercent 500 lies above what the plug-in keeps, and HallKey is given as a key
            // plus a modifier.
            string edited = "[General]\nWebPort = 18783\nCategoryName = Builds\n[Hall]\nFontPercent = 500\nHallKey = Y + LeftControl\n";
            using (var game = new Game(edited))
            {
                string text = File.ReadAllText(game.ConfigPath);
                AssertEveryKey(text);
                Assert.Contains("## Name of the shared Hammer build category.\n", text.Replace("\r", ""));
                Assert.Contains("hub at http://127.0.0.1:18783/", game.Log);
                Assert.Equal("Builds", CyvaTraPlugin.ActiveCategory);
                // The 500 comes back as 160, and the file holds the same 160.
                Assert.Equal(160, CyvaTraPlugin.HallFontPercent.Value);
                Assert.Equal(new KeyboardShortcut(KeyCode.Y, KeyCode.LeftControl).ToString(), CyvaTraPlugin.HallKey.Value.ToString());
                Assert.Contains("HallKey = Y + LeftControl", text);
                Assert.Contains("FontPercent = 160", text);
            }
        }

        [Fact]
        public void DisabledWritesEveryKeyAndDoesNothingElse()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game("[General]\nEnabled = false\n", typeof(SampleMods.PebbleMod)))
            {
                // Two seconds of frames give the hub and any routing pass time to run, so their
                // absence means they never started.
                game.Host.Run(2f);
                AssertEveryKey(File.ReadAllText(game.ConfigPath));
                Assert.DoesNotContain("hub at", game.Log);
                Assert.DoesNotContain("routed", game.Log);
                Assert.Null(ItemManager.Instance.GetItem("ELVOTIA_Hammer"));
                // The absence of a Harmony patch on Player.SetPlaceMode shows that patching was
                // skipped.
                Assert.Null(Harmony.GetPatchInfo(typeof(Player).GetMethod("SetPlaceMode")));
                Assert.Null(Object.FindFirstObjectByType<HallBoard>());
                Assert.Null(Find.Live("CyvaTraMainMenuWidget"));
            }
        }
    }
}
