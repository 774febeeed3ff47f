// Stand-in for the Unity engine's graphics objects: meshes, renderers, materials, shaders,
// textures and sprites. Nothing is drawn; the data is kept, bounds are worked out, and image
// bytes are read far enough for their width and height.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = Vector3.Min(min, other.min);
            Vector3 hi = Vector3.Max(max, other.max);
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> m_triangles = new List<int[]>();

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get { return m_triangles.Count; }
            set
            {
                while (m_triangles.Count < value) m_triangles.Add(new int[0]);
                if (m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value);
            }
        }

        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetNormals(List<Vector3> values) { normals = values.ToArray(); }
        /// <summary>
        /// The channel argument is ignored: every call writes the first UV set, where Unity writes
        /// the channel it is given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) { uv = values.ToArray(); }

        public void SetTriangles(int[] triangles, int submesh)
        {
            foreach (int index in triangles)
            {
                // An out-of-range index throws here, where Unity logs an error instead. Bounds are
                // also left as they were, while Unity recalculates them after SetTriangles by
                // default.
                if (index < 0 || index >= vertices.Length) throw new ArgumentException("Triangle index " + index + " is past the " + vertices.Length + " vertices.");
            }
            m_triangles[submesh] = (int[])triangles.Clone();
        }

        public int[] GetTriangles(int submesh) { return (int[])m_triangles[submesh].Clone(); }

        // Each vertex takes the normalized sum of the faces it belongs to.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            foreach (int[] triangles in m_triangles)
            {
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normals = sums;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds { get { return new Bounds(transform.TransformPoint(Vector3.zero), Vector3.zero); } }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        // World-space box around the mesh's local box, through the transform tree.
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return base.bounds;
                Bounds local = filter.sharedMesh.bounds;
                Bounds world = new Bounds();
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    Bounds point = new Bounds(transform.TransformPoint(corner), Vector3.zero);
                    if (i == 0) world = point; else world.Encapsulate(point);
                }
                return world;
            }
        }
    }

    public sealed class Shader : Object
    {
        // The engine's own shaders; the game's come with its asset bundles, which are not here.
        private static readonly string[] s_builtIn = { "Standard", "Diffuse", "Unlit/Texture" };

        public static Shader Find(string name)
        {
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>()) if (shader.name == name) return shader;
            return Array.IndexOf(s_builtIn, name) >= 0 ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get { return m_textures.TryGetValue("_MainTex", out Texture t) ? t : null; } set { m_textures["_MainTex"] = value; } }

        // The built-in shaders all carry a main texture and a colour.
        public bool HasProperty(string property) { return shader != null && (property == "_MainTex" || property == "_Color"); }
        public void SetTexture(string property, Texture texture) { m_textures[property] = texture; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored; every texture here is only a
        /// width-by-height colour array.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { m_pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; the pixels stay blank. False for bytes
        /// that are no PNG, as the engine answers for bytes it can't decode.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG headers are read, so JPG bytes, which Unity decodes, give false here.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            texture.Resize(width, height);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixelsPerUnit arguments are dropped; unlike Unity's sprite, this
            // one keeps only its texture.
            return new Sprite { texture = texture };
        }
    }

    public class Camera : Behaviour { }
}
