// Stand-in for Unity's rendering types (Mesh, Material, Shader, Renderer, MeshFilter, Texture2D, ImageConversion).
// Nothing is drawn: each keeps its data, and images are decoded for real through the StbImageSharp package.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var result = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) result.Encapsulate(v);
            bounds = result;
        }
        /// <summary>
        /// Empty in this stub; Unity sends the mesh to the GPU here and, when markNoLongerReadable
        /// is true, frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color" },
        };
        internal string[] properties;
        /// <summary>
        /// Only the name in Known is found here and any other name gives null, whereas Unity finds
        /// any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => Known.TryGetValue(name, out string[] properties) ? new Shader { name = name, properties = properties } : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => textures["_MainTex"] = value; }
        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) ? (Color)v : default;
        public float GetFloat(string property) => values.TryGetValue(property, out object v) ? (float)v : 0f;
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        readonly Dictionary<string, object> block = new Dictionary<string, object>();
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var pair in block) properties.values[pair.Key] = pair.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block.Clear(); foreach (var pair in properties.values) block[pair.Key] = pair.Value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// This stub ignores textureFormat and mipChain; Unity uses them for the pixel layout and
        /// mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public static Texture2D whiteTexture { get; } = Solid("white");
        static Texture2D Solid(string name) { var t = new Texture2D(4, 4) { name = name }; for (int i = 0; i < 16; i++) t.pixels[i] = Color.white; return t; }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Empty in this stub; Unity uploads pixel changes to the GPU here.
        /// </summary>
        public void Apply() { }
        internal void Load(ImageResult image)
        {
            Resize(image.Width, image.Height);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(image.Data[i * 4] / 255f, image.Data[i * 4 + 1] / 255f, image.Data[i * 4 + 2] / 255f, image.Data[i * 4 + 3] / 255f);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // This stub ignores markNonReadable; in Unity, true frees the CPU copy after loading.
            try { texture.Load(ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha)); return true; }
            catch (Exception) { return false; }
        }
    }
}
