/*
 * Checks the custom hammer item end to end. It must register with its own build table, a workbench
 * recipe and a loaded model, and a config switch must suppress it. The binary glTF reader behind
 * the model must reject bad input, build the node tree, and offset index buffers across
 * primitives. Each test re-runs itself in a fresh load context through Isolated.Outside and builds
 * a Game whose log and host objects the assertions read. The GLB tests reach the private parser by
 * reflection and feed it hand-built byte arrays.
 */
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CyvaTra.Tests
{
    public class HammerTests
    {
        [Fact]
        public void TheHammerRegistersWithItsTableModelAndRecipe()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                // The item is looked up by prefab name, so registration during Game's start-up
                // must already have run.
                CustomItem item = ItemManager.Instance.GetItem("ELVOTIA_Hammer");
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                Assert.Equal("ELVOTIA Hammer", shared.m_name);
                Assert.NotNull(shared.m_icons[0]);
                Assert.Equal("$piece_workbench", item.Recipe.m_craftingStation.m_name);
                Assert.Equal(new[] { "Wood x4", "Stone x2" }, item.Recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
                // Reference equality: the item's build pieces must be the very table the plug-in
                // exposes. The next two lines check that this table takes the vanilla hammer's
                // skill while the vanilla hammer keeps its own table.
                Assert.True(shared.m_buildPieces == ELVOTIAHammer.Table);
                Assert.Equal(game.Host.HammerTable.m_skill, ELVOTIAHammer.Table.m_skill);
                Assert.True(game.Host.Hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces == game.Host.HammerTable);

                // The loaded model hangs under the prefab's "attach" transform as
                // "elvotia_hammer_visual", with a default pose of z 0.206 and scale 0.6. Its mesh
                // child takes attach's layer. The stock mesh on attach is hidden, while the
                // vanilla hammer's renderer stays on.
                Transform attach = Find.Under(item.ItemPrefab.transform, "attach");
                Transform visual = Find.Under(attach, "elvotia_hammer_visual");
                Assert.Equal(new Vector3(0f, 0f, 0.206f), visual.localPosition);
                Assert.Equal(0.6f, visual.localScale.x);
                Assert.Equal(attach.gameObject.layer, visual.GetChild(0).gameObject.layer);
                Assert.False(attach.GetComponent<MeshRenderer>().enabled);
                Assert.True(visual.GetComponentInChildren<MeshRenderer>().enabled);
                Assert.True(game.Host.Hammer.GetComponentInChildren<MeshRenderer>().enabled);
                // The log lines tie the visible result to a GLB load that found one renderer.
                Assert.Contains("ELVOTIA Hammer: hammer.glb loaded: 1 renderer(s)", game.Log);
                Assert.Contains("ELVOTIA Hammer: registered. Workbench recipe is 4 Wood and 2 Stone.", game.Log);
            }
        }

        [Fact]
        public void NoHammerWhenItIsSwitchedOff()
        {
            if (Isolated.Outside()) return;
            // The config text is in place before start-up, so the switch is read at load; with it
            // off, neither the item nor the static table exists.
            using (var game = new Game("[General]\nEnableElvotiaHammer = false\n"))
            {
                Assert.Null(ItemManager.Instance.GetItem("ELVOTIA_Hammer"));
                Assert.Null(ELVOTIAHammer.Table);
            }
        }

        /// <summary>
        /// Builds a minimal GLB in memory: a 12-byte header, then a JSON chunk (length, type, text)
        /// and, when bin is given, a BIN chunk. The JSON is padded with spaces to a multiple of
        /// four, e.g. 22 characters become (22 + 3) / 4 * 4 = 24.
        /// </summary>
        private static byte[] Glb(string json, byte[] bin)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            byte[] text = Encoding.ASCII.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
            writer.Write(0x46546C67u);
            writer.Write(2u);
            writer.Write(0u);
            writer.Write((uint)text.Length);
            writer.Write(0x4E4F534Au);
            writer.Write(text);
            if (bin != null)
            {
                writer.Write((uint)bin.Length);
                writer.Write(0x004E4942u);
                writer.Write(bin);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Calls the private static HammerGlb.Parse by reflection; "test.glb" is the name the
        /// parser puts in its log messages.
        /// </summary>
        private static GameObject Parse(byte[] data) { return (GameObject)Private.Call(typeof(HammerGlb), "Parse", data, "test.glb"); }

        [Fact]
        public void BytesThatAreNoGlbOrLackTheBinChunkGiveNothing()
        {
            if (Isolated.Outside()) return;
            using (var game = new Game())
            {
                Assert.Null(Parse(Encoding.ASCII.GetBytes("this is not a binary glTF file")));
                Assert.Contains("test.glb is not a binary glTF.", game.Log);
                // A valid header with only a JSON chunk must also give null, because meshes read
                // from the BIN data.
                Assert.Null(Parse(Glb("{\"meshes\":[],\"nodes\":[]}", null)));
                Assert.Contains("test.glb has no JSON or BIN chunk.", game.Log);
            }
        }

        [Fact]
        public void NodesHangUnderTheirParentsAndTheSceneRoots()
        {
            if (Isolated.Outside()) return;
            using (new Game())
            {
                // Node a lists node 1 (b) as its child; c has no parent and is listed by no other
                // node.
                const string nodes = "\"meshes\":[],\"nodes\":[{\"name\":\"a\",\"children\":[1]},{\"name\":\"b\"},{\"name\":\"c\"}]";
                // With a scene, only that scene's root nodes hang under the returned object, so c
                // is left out and childCount is 1.
                GameObject withScene = Parse(Glb("{\"scenes\":[{\"nodes\":[0]}]," + nodes + "}", new byte[4]));
                Assert.Equal(1, withScene.transform.childCount);
                Assert.Equal("a", withScene.transform.GetChild(0).name);
                Assert.Equal("b", withScene.transform.GetChild(0).GetChild(0).name);

                // Without a scene, every node that is no other node's child becomes a root: a and
                // c, in node order, with b still under a.
                GameObject noScene = Parse(Glb("{" + nodes + "}", new byte[4]));
                Assert.Equal(new[] { "a", "c" }, Enumerable.Range(0, noScene.transform.childCount).Select(i => noScene.transform.GetChild(i).name));
                Assert.Equal("b", noScene.transform.GetChild(0).GetChild(0).name);
            }
        }

        [Fact]
        public void ASecondPrimitivesIndicesFollowTheFirstsVertices()
        {
            if (Isolated.Outside()) return;
            using (new Game())
            {
                // BIN layout: six vertices of three floats (6 × 12 = 72 bytes), then ushort
                // indices 0, 1, 2 plus one more ushort that brings the buffer to 80 bytes.
                var bin = new MemoryStream();
                var writer = new BinaryWriter(bin);
                for (int v = 0; v < 6; v++) { writer.Write((float)v); writer.Write(0f); writer.Write(v % 2 == 0 ? 0f : 1f); }
                writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)2); writer.Write((ushort)0);
                // Both primitives reuse index accessor 2 but have different POSITION accessors;
                // the second starts 36 bytes (3 vertices × 12) into view 0.
                string json = "{\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
                    + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":2},{\"attributes\":{\"POSITION\":1},\"indices\":2}]}],"
                    + "\"bufferViews\":[{\"byteOffset\":0,\"byteLength\":72},{\"byteOffset\":72,\"byteLength\":6}],"
                    + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3},{\"bufferView\":0,\"byteOffset\":36,\"componentType\":5126,\"count\":3},"
                    + "{\"bufferView\":1,\"componentType\":5123,\"count\":3}]}";
                // The primitives merge into one mesh of six vertices with two submeshes. The
                // second submesh's indices 0, 1, 2 are shifted by the three vertices before it,
                // giving 3, 4, 5.
                Mesh mesh = Parse(Glb(json, bin.ToArray())).GetComponentInChildren<MeshFilter>().sharedMesh;
                Assert.Equal(6, mesh.vertices.Length);
                Assert.Equal(new[] { 0, 1, 2 }, mesh.GetTriangles(0));
                Assert.Equal(new[] { 3, 4, 5 }, mesh.GetTriangles(1));
            }
        }
    }
}
