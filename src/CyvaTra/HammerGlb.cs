/*
 * Reads a binary glTF file from the folder that holds the running assembly and rebuilds it as a
 * Unity GameObject hierarchy. Load resolves the path and passes the bytes to Parse. Parse splits
 * the GLB container into its JSON and BIN chunks and deserializes the JSON into the small schema
 * classes below. It then builds materials, then meshes, then one object per node, because nodes
 * refer to meshes by index and each mesh takes its material slots from the built materials.
 * ReadFloats and ReadIndices copy accessor data out of the shared BIN buffer using buffer-view
 * offsets and strides. An exception anywhere during loading is logged and turns into a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace CyvaTra
{
    /// <summary>
    /// A minimal binary-glTF importer that turns the mesh + texture of a GLB file into a Unity
    /// GameObject. Pure Newtonsoft.Json reads the glTF; Unity builds the shaders, textures and meshes.
    /// </summary>
    internal static class HammerGlb
    {
        /// <summary>
        /// Loads <paramref name="fileName"/> (a file name in the mod folder) and returns a root
        /// GameObject whose children are the glTF nodes in their own transforms, or null when
        /// the file is missing or unreadable.
        /// </summary>
        internal static GameObject Load(string fileName)
        {
            try
            {
                // The file name is resolved against the directory of the executing assembly, not
                // the process working directory, so the GLB is found next to the DLL wherever it
                // is installed.
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
                if (!File.Exists(path))
                {
                    Logger.LogWarning("ELVOTIA Hammer: GLB not found at " + path);
                    return null;
                }
                // Parse can also return null, for a wrong header or a missing chunk, so callers
                // must check for null on every path.
                return Parse(File.ReadAllBytes(path), fileName);
            }
            catch (Exception ex)
            {
                // Exceptions from Parse end here, such as an index outside an array when the JSON
                // and BIN disagree, so a bad file yields null instead of propagating.
                Logger.LogWarning("ELVOTIA Hammer: GLB load exception " + fileName + ": " + ex);
                return null;
            }
        }

        // Minimal glTF 2.0 schema, enough for a mesh-only GLB with one base-colour texture.
        [Serializable] private class Gltf
        {
            /// <summary>
            /// Arrays stay null when the JSON omits them; Parse reads meshes and nodes without a
            /// null check, so a usable file must provide both.
            /// </summary>
            public GltfScene[] scenes;
            public GltfNode[] nodes;
            public GltfMesh[] meshes;
            public GltfMaterial[] materials;
            public GltfAccessor[] accessors;
            public GltfBufferView[] bufferViews;
            public GltfTexture[] textures;
            public GltfImage[] images;
        }
        [Serializable] private class GltfScene { public int[] nodes; }
        [Serializable] private class GltfNode
        {
            public string name;
            /// <summary>
            /// Index fields default to -1 so that a property absent from the JSON reads as "none"
            /// rather than index 0; Json.NET keeps the initializer value when a property is
            /// missing.
            /// </summary>
            public int mesh = -1;
            public float[] translation;
            public float[] rotation;
            public float[] scale;
            public int[] children;
        }
        [Serializable] private class GltfMesh { public string name; public GltfPrimitive[] primitives; }
        [Serializable] private class GltfPrimitive { public GltfAttributes attributes; public int indices = -1; public int material = -1; }
        /// <summary>
        /// Field names match the glTF attribute keys exactly so Json.NET binds them by name; -1
        /// marks an attribute the primitive lacks.
        /// </summary>
        [Serializable] private class GltfAttributes { public int POSITION = -1; public int NORMAL = -1; public int TEXCOORD_0 = -1; }
        [Serializable] private class GltfMaterial { public string name; public GltfPbr pbrMetallicRoughness; }
        [Serializable] private class GltfPbr { public float[] baseColorFactor; public GltfTextureInfo baseColorTexture; }
        [Serializable] private class GltfTextureInfo { public int index = -1; }
        [Serializable] private class GltfTexture { public int source = -1; }
        [Serializable] private class GltfImage { public int bufferView = -1; }
        [Serializable] private class GltfAccessor
        {
            /// <summary>
            /// Only the fields needed to locate data are read; the element size comes from the
            /// caller, which reads 4-byte floats with 3 components for positions and normals and 2
            /// for texture coordinates.
            /// </summary>
            public int bufferView;
            public int byteOffset;
            public int componentType;
            public int count;
        }
        [Serializable] private class GltfBufferView
        {
            public int byteOffset;
            public int byteLength;
            /// <summary>
            /// byteStride stays 0 when absent, which both readers treat as tightly packed elements.
            /// </summary>
            public int byteStride;
        }

        private static GameObject Parse(byte[] data, string fileName)
        {
            // A GLB begins with a 12-byte header of magic, version and total length, and each
            // chunk has an 8-byte header, so anything under 12 + 8 = 20 bytes cannot hold even one
            // chunk.
            if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67u) // "glTF"
            {
                Logger.LogWarning("ELVOTIA Hammer: " + fileName + " is not a binary glTF.");
                return null;
            }

            string json = null;
            byte[] bin = null;
            // Chunks start right after the 12-byte header; each one is a 4-byte length, a 4-byte
            // type, then that many payload bytes.
            int offset = 12;
            // Chunks of other types are skipped; a second JSON or BIN chunk would replace the
            // first.
            while (offset + 8 <= data.Length)
            {
                uint chunkLen = BitConverter.ToUInt32(data, offset);
                uint chunkType = BitConverter.ToUInt32(data, offset + 4);
                offset += 8;
                if (chunkType == 0x4E4F534Au) // "JSON"
                {
                    json = System.Text.Encoding.UTF8.GetString(data, offset, (int)chunkLen);
                }
                else if (chunkType == 0x004E4942u) // "BIN\0"
                {
                    bin = new byte[chunkLen];
                    Array.Copy(data, offset, bin, 0, (int)chunkLen);
                }
                offset += (int)chunkLen;
                // Rounds the offset up to a multiple of 4 because chunks are 4-byte aligned; e.g.
                // 12 + 8 + 1021 = 1041 becomes 1044.
                offset = (offset + 3) & ~3;
            }
            // Both chunks are required because all vertex, index and embedded image data is read
            // from the BIN chunk.
            if (json == null || bin == null)
            {
                Logger.LogWarning("ELVOTIA Hammer: " + fileName + " has no JSON or BIN chunk.");
                return null;
            }

            Gltf gltf = JsonConvert.DeserializeObject<Gltf>(json);
            var root = new GameObject(Path.GetFileNameWithoutExtension(fileName));

            // One shader is chosen once and used for every material, including the fallback
            // materials made in MaterialsForMesh.
            Shader shader = FindShader();
            Material[] materials = BuildMaterials(gltf, bin, shader);
            Mesh[] meshes = BuildMeshes(gltf, bin);

            // Each mesh is shared by its nodes, so its materials are stored once, parallel to the
            // mesh rather than per instance.
            Material[][] meshMaterials = new Material[meshes.Length][];
            // meshMaterials was sized from meshes, which has the same length as gltf.meshes, so m
            // stays in range.
            for (int m = 0; m < gltf.meshes.Length; m++)
            {
                meshMaterials[m] = MaterialsForMesh(gltf.meshes[m], materials, shader);
            }

            GameObject[] nodeObjects = new GameObject[gltf.nodes.Length];
            for (int i = 0; i < gltf.nodes.Length; i++)
            {
                GltfNode node = gltf.nodes[i];
                // Unnamed nodes are called node0, node1 and so on, by their index in the node
                // array.
                var go = new GameObject(node.name ?? "node" + i);
                if (node.translation != null && node.translation.Length == 3)
                {
                    go.transform.localPosition = new Vector3(node.translation[0], node.translation[1], node.translation[2]);
                }
                if (node.rotation != null && node.rotation.Length == 4)
                {
                    // glTF stores rotation in x, y, z, w order, the same order Unity's Quaternion
                    // constructor takes, so the components are copied straight across.
                    go.transform.localRotation = new Quaternion(node.rotation[0], node.rotation[1], node.rotation[2], node.rotation[3]);
                }
                if (node.scale != null && node.scale.Length == 3)
                {
                    go.transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
                }
                // A node with mesh -1 or an out-of-range index stays an empty transform used only
                // for grouping.
                if (node.mesh >= 0 && node.mesh < meshes.Length)
                {
                    // Nodes that use the same glTF mesh share one Mesh and one material array, so
                    // editing either one changes every node that uses it.
                    go.AddComponent<MeshFilter>().sharedMesh = meshes[node.mesh];
                    MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = meshMaterials[node.mesh];
                }
                nodeObjects[i] = go;
            }

            // Marks each node listed as some node's child, so the fallback below attaches only
            // top-level nodes to root.
            var isChild = new bool[nodeObjects.Length];
            for (int i = 0; i < gltf.nodes.Length; i++)
            {
                if (gltf.nodes[i].children == null)
                {
                    continue;
                }
                foreach (int child in gltf.nodes[i].children)
                {
                    if (child >= 0 && child < nodeObjects.Length)
                    {
                        // worldPositionStays is false so the local position, rotation and scale
                        // read from the file remain relative to the new parent, as glTF defines
                        // them.
                        nodeObjects[child].transform.SetParent(nodeObjects[i].transform, false);
                        isChild[child] = true;
                    }
                }
            }
            // With a scene list, only the first scene's nodes go under root; a node neither listed
            // there nor a child of one stays unparented in the Unity scene.
            if (gltf.scenes != null && gltf.scenes.Length > 0 && gltf.scenes[0].nodes != null)
            {
                foreach (int index in gltf.scenes[0].nodes)
                {
                    if (index >= 0 && index < nodeObjects.Length)
                    {
                        nodeObjects[index].transform.SetParent(root.transform, false);
                    }
                }
            }
            else
            {
                // Without a scene list, every node that never appears as a child becomes a direct
                // child of root.
                for (int i = 0; i < nodeObjects.Length; i++)
                {
                    if (!isChild[i])
                    {
                        nodeObjects[i].transform.SetParent(root.transform, false);
                    }
                }
            }

            // Log the raw size for diagnostics.
            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            // The box starts from the first renderer instead of a default Bounds, which would
            // stretch it to include the origin; with no renderers the logged size is 0 x 0 x 0.
            Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            Logger.LogInfo("ELVOTIA Hammer: " + fileName + " loaded: " + renderers.Length + " renderer(s), raw size "
                + bounds.size.x.ToString("0.00") + " x " + bounds.size.y.ToString("0.00") + " x " + bounds.size.z.ToString("0.00") + " m.");

            return root;
        }

        private static Shader FindShader()
        {
            // The names are tried in order through Shader.Find; if none resolves, the loaded
            // shader objects are scanned for the same names, then two basic built-in shaders are
            // tried, and the result can still be null.
            Shader shader = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Creature") ?? Shader.Find("Custom/StaticObject") ?? Shader.Find("Standard");
            if (shader != null)
            {
                return shader;
            }
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s.name == "Custom/Piece" || s.name == "Custom/Creature" || s.name == "Custom/StaticObject" || s.name == "Standard")
                {
                    return s;
                }
            }
            return Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture");
        }

        private static Material[] BuildMaterials(Gltf gltf, byte[] bin, Shader shader)
        {
            // textures is indexed by glTF image, so materials that share an image decode it once;
            // a failed decode stays null and is tried again for the next material that uses it.
            var textures = new Texture2D[gltf.images == null ? 0 : gltf.images.Length];
            var materials = new Material[gltf.materials == null ? 0 : gltf.materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                GltfMaterial gm = gltf.materials[i];
                var material = new Material(shader);
                material.name = gm.name ?? "glb_material_" + i;
                // White is the neutral colour used when the material has no baseColorFactor.
                material.color = Color.white;
                GltfPbr pbr = gm.pbrMetallicRoughness;
                if (pbr != null)
                {
                    if (pbr.baseColorFactor != null && pbr.baseColorFactor.Length == 4)
                    {
                        material.color = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], pbr.baseColorFactor[3]);
                    }
                    if (pbr.baseColorTexture != null && gltf.textures != null
                        && pbr.baseColorTexture.index >= 0 && pbr.baseColorTexture.index < gltf.textures.Length)
                    {
                        // A material points to a texture, which points to an image; both indices
                        // are range-checked, so a dangling one just leaves the material
                        // untextured.
                        int image = gltf.textures[pbr.baseColorTexture.index].source;
                        if (image >= 0 && image < textures.Length)
                        {
                            if (textures[image] == null)
                            {
                                textures[image] = LoadTexture(gltf, bin, image);
                            }
                            if (textures[image] != null)
                            {
                                material.mainTexture = textures[image];
                                if (material.HasProperty("_MainTex"))
                                {
                                    material.SetTexture("_MainTex", textures[image]);
                                }
                            }
                        }
                    }
                }
                materials[i] = material;
            }
            return materials;
        }

        private static Texture2D LoadTexture(Gltf gltf, byte[] bin, int image)
        {
            GltfImage gi = gltf.images[image];
            // An image without a bufferView keeps the default -1 and yields no texture.
            if (gi.bufferView < 0 || gi.bufferView >= gltf.bufferViews.Length)
            {
                return null;
            }
            GltfBufferView view = gltf.bufferViews[gi.bufferView];
            var png = new byte[view.byteLength];
            Array.Copy(bin, view.byteOffset, png, 0, view.byteLength);
            // LoadImage replaces the 2x2 starting size with the decoded image's size; the final
            // true argument requests mipmaps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, png))
            {
                // A texture that fails to decode is destroyed at once, and the material is left
                // without one.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        // One Unity material slot per glTF primitive, in the same order.
        private static Material[] MaterialsForMesh(GltfMesh mesh, Material[] materials, Shader shader)
        {
            // Result slots line up with the primitives, and so with the submesh order from
            // BuildMeshes; primitives with no valid material each get their own new white
            // material.
            var result = new Material[mesh.primitives.Length];
            for (int p = 0; p < mesh.primitives.Length; p++)
            {
                int idx = mesh.primitives[p].material;
                result[p] = (idx >= 0 && idx < materials.Length) ? materials[idx] : new Material(shader) { color = Color.white };
            }
            return result;
        }

        private static Mesh[] BuildMeshes(Gltf gltf, byte[] bin)
        {
            var meshes = new Mesh[gltf.meshes == null ? 0 : gltf.meshes.Length];
            // All primitives of one glTF mesh are merged into one Unity Mesh: their vertices are
            // appended to shared lists and each primitive becomes its own submesh.
            for (int i = 0; i < meshes.Length; i++)
            {
                GltfMesh gm = gltf.meshes[i];
                var mesh = new Mesh();
                mesh.name = gm.name ?? "glb_mesh_" + i;
                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var subs = new List<int[]>();
                // This turns false as soon as any vertex lacks a usable normal; the normals of the
                // whole mesh are then recalculated, because Unity needs one normal per vertex or
                // none.
                bool haveNormals = true;

                foreach (GltfPrimitive prim in gm.primitives)
                {
                    // baseVertex is where this primitive's vertices start in the merged list; e.g.
                    // after a first primitive of 24 vertices, the second primitive's index 0
                    // becomes 24.
                    int baseVertex = vertices.Count;
                    float[] positions = ReadFloats(gltf, bin, prim.attributes.POSITION, 3);
                    float[] normalsF = prim.attributes.NORMAL >= 0 ? ReadFloats(gltf, bin, prim.attributes.NORMAL, 3) : null;
                    float[] uvsF = prim.attributes.TEXCOORD_0 >= 0 ? ReadFloats(gltf, bin, prim.attributes.TEXCOORD_0, 2) : null;
                    int n = positions.Length / 3;
                    // A UV is added for every vertex, zero when the primitive has none or the
                    // count does not match, so the UV list always stays as long as the vertex
                    // list.
                    for (int v = 0; v < n; v++)
                    {
                        vertices.Add(new Vector3(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]));
                        // Normals are used only when the normal array holds exactly as many values
                        // as the position array.
                        if (normalsF != null && normalsF.Length == positions.Length)
                        {
                            normals.Add(new Vector3(normalsF[v * 3], normalsF[v * 3 + 1], normalsF[v * 3 + 2]));
                        }
                        else
                        {
                            haveNormals = false;
                        }
                        // glTF texture coordinates are top-left origin; Unity is bottom-left.
                        uvs.Add(uvsF != null && uvsF.Length == n * 2 ? new Vector2(uvsF[v * 2], 1f - uvsF[v * 2 + 1]) : Vector2.zero);
                    }
                    int[] indices;
                    if (prim.indices >= 0)
                    {
                        indices = ReadIndices(gltf, bin, prim.indices);
                    }
                    else
                    {
                        // A primitive without indices uses its vertices in order, so every three
                        // consecutive vertices form one triangle.
                        indices = new int[n];
                        for (int v = 0; v < n; v++)
                        {
                            indices[v] = v;
                        }
                    }
                    for (int v = 0; v < indices.Length; v++)
                    {
                        indices[v] += baseVertex;
                    }
                    subs.Add(indices);
                }

                // Above 65535 vertices the mesh switches to 32-bit indices; this has to happen
                // before SetTriangles, which would otherwise get indices the default 16-bit format
                // cannot hold.
                if (vertices.Count > 65535)
                {
                    mesh.indexFormat = IndexFormat.UInt32;
                }
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uvs);
                if (haveNormals && normals.Count == vertices.Count)
                {
                    mesh.SetNormals(normals);
                }
                // The submesh count must be set before SetTriangles fills each submesh by its
                // index.
                mesh.subMeshCount = subs.Count;
                for (int s = 0; s < subs.Count; s++)
                {
                    mesh.SetTriangles(subs[s], s);
                }
                if (!haveNormals)
                {
                    // This runs after the triangles are set because normals are derived from them.
                    mesh.RecalculateNormals();
                }
                // Bounds are recomputed from the final vertices; Parse uses the renderer bounds
                // that come from them for its size log.
                mesh.RecalculateBounds();
                meshes[i] = mesh;
            }
            return meshes;
        }

        private static float[] ReadFloats(Gltf gltf, byte[] bin, int accessorIndex, int components)
        {
            GltfAccessor accessor = gltf.accessors[accessorIndex];
            GltfBufferView view = gltf.bufferViews[accessor.bufferView];
            // Without a byteStride the elements are packed 4-byte floats, e.g. positions take 3 *
            // 4 = 12 bytes per vertex.
            int stride = view.byteStride > 0 ? view.byteStride : components * 4;
            // The accessor offset is relative to its buffer view, and the view offset is relative
            // to the start of the BIN chunk.
            int start = view.byteOffset + accessor.byteOffset;
            var result = new float[accessor.count * components];
            for (int i = 0; i < accessor.count; i++)
            {
                for (int c = 0; c < components; c++)
                {
                    result[i * components + c] = BitConverter.ToSingle(bin, start + i * stride + c * 4);
                }
            }
            return result;
        }

        private static int[] ReadIndices(Gltf gltf, byte[] bin, int accessorIndex)
        {
            GltfAccessor accessor = gltf.accessors[accessorIndex];
            GltfBufferView view = gltf.bufferViews[accessor.bufferView];
            // componentType 5121 reads one byte per index, 5123 reads two, and any other value
            // reads four.
            int width = accessor.componentType == 5121 ? 1 : accessor.componentType == 5123 ? 2 : 4;
            int stride = view.byteStride > 0 ? view.byteStride : width;
            int start = view.byteOffset + accessor.byteOffset;
            var result = new int[accessor.count];
            for (int i = 0; i < accessor.count; i++)
            {
                int pos = start + i * stride;
                switch (width)
                {
                    case 1: result[i] = bin[pos]; break;
                    case 2: result[i] = BitConverter.ToUInt16(bin, pos); break;
                    // Four-byte indices are read as signed 32-bit integers.
                    default: result[i] = BitConverter.ToInt32(bin, pos); break;
                }
            }
            return result;
        }
    }
}
