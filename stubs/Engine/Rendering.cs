// Stand-in for the Unity engine's rendering data (Shader, Material, Texture2D, Sprite, Mesh, renderers,
// Light, Gradient), image decoding and JsonUtility. Everything is kept as data and nothing is drawn;
// PNG decoding is done by the StbImageSharp package and JSON by Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum GradientMode
    {
        Blend,
        Fixed
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        static Shader()
        {
            // Sprites/Default is the only shader registered, so Find gives null for any other
            // name, while Unity finds any shader included in the build.
            new Shader("Sprites/Default", "_MainTex", "_Color");
        }

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            shaders[name] = this;
        }

        public static Shader Find(string name)
        {
            return shaders.TryGetValue(name, out var shader) ? shader : null;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string property) => shader && shader.properties.Contains(property);

        public void SetColor(string property, Color value) => values[property] = value;

        /// <summary>
        /// An unset property gives default(Color), all zeros, while Unity returns the shader's
        /// default value for it.
        /// </summary>
        public Color GetColor(string property) => values.TryGetValue(property, out var value) ? (Color)value : default(Color);

        public void SetFloat(string property, float value) => values[property] = value;

        public void SetTexture(string property, Texture value) => values[property] = value;

        public Texture GetTexture(string property) => values.TryGetValue(property, out var value) ? (Texture)value : null;

        public void SetTextureScale(string property, Vector2 value) => values[property + "_Scale"] = value;

        public void SetTextureOffset(string property, Vector2 value) => values[property + "_Offset"] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }

        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // The format, mip chain and linear arguments are ignored; pixels are always stored as
            // Color values.
            Resize(width, height);
        }

        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "UnityBlack" };

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        /// <summary>
        /// Out-of-range coordinates index the flat array directly, so they throw or read from
        /// another row, whereas Unity clamps or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // Rect and pivot are ignored; the sprite keeps only the texture's name and no
            // reference to the texture itself.
            return new Sprite { name = texture.name };
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            texture.Resize(image.Width, image.Height);
            for (int i = 0; i < image.Width * image.Height; i++)
            {
                var d = image.Data;
                texture.SetPixel(i % image.Width, image.Height - 1 - i / image.Width, new Color(d[i * 4] / 255f, d[i * 4 + 1] / 255f, d[i * 4 + 2] / 255f, d[i * 4 + 3] / 255f));
            }
            return true;
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            // Newtonsoft.Json also fills public properties, dictionaries and other members that
            // Unity's JsonUtility skips, so results can differ for such types.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0], directions = new Vector3[0];
        private Vector2[] coordinates = new Vector2[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private int[] indices = new int[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])positions.Clone(); }
            set { positions = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])directions.Clone(); }
            set { directions = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])coordinates.Clone(); }
            set { coordinates = (Vector2[])value.Clone(); }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])weights.Clone(); }
            set { weights = (BoneWeight[])value.Clone(); }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])poses.Clone(); }
            set { poses = (Matrix4x4[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])indices.Clone(); }
            set { indices = (int[])value.Clone(); }
        }

        public IndexFormat indexFormat { get; set; }

        public int vertexCount => positions.Length;

        /// <summary>
        /// Always 1 here, whatever was combined, unlike Unity, which reports the mesh's real count.
        /// </summary>
        public int subMeshCount => 1;

        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = positions[0], max = positions[0];
            foreach (var p in positions)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }

        /// <summary>
        /// Does nothing; this Mesh keeps no tangents, while Unity computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            // subMeshIndex and mergeSubMeshes are ignored, and the parts' bone weights and bind
            // poses are not carried over.
            foreach (var part in combine)
            {
                var matrix = useMatrices ? part.transform : Matrix4x4.identity;
                foreach (var index in part.mesh.indices) t.Add(index + v.Count);
                foreach (var p in part.mesh.positions) v.Add(matrix.MultiplyPoint3x4(p));
                foreach (var d in part.mesh.directions) n.Add(matrix.MultiplyVector(d));
                u.AddRange(part.mesh.coordinates);
            }
            positions = v.ToArray();
            directions = n.ToArray();
            coordinates = u.ToArray();
            indices = t.ToArray();
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        /// <summary>
        /// Skins the shared mesh with the bones' current poses, into this renderer's local space.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            var source = sharedMesh;
            var poses = source.bindposes;
            var weights = source.boneWeights;
            var toLocal = transform.worldToLocalMatrix;
            var vertices = source.vertices;
            var normals = source.normals;
            for (int i = 0; i < vertices.Length; i++)
            {
                var w = weights[i];
                var skin = Pose(w.boneIndex0, poses) * w.weight0 + Pose(w.boneIndex1, poses) * w.weight1 + Pose(w.boneIndex2, poses) * w.weight2 + Pose(w.boneIndex3, poses) * w.weight3;
                var matrix = toLocal * skin;
                vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
                if (i < normals.Length) normals[i] = matrix.MultiplyVector(normals[i]);
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = source.uv;
            mesh.triangles = source.triangles;
        }

        private Matrix4x4 Pose(int bone, Matrix4x4[] poses)
        {
            return bones[bone].localToWorldMatrix * poses[bone];
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; }

        public float minVertexDistance { get; set; }

        public float startWidth { get; set; }

        public float endWidth { get; set; }

        public bool emitting { get; set; } = true;

        public Color startColor { get; set; }

        public Color endColor { get; set; }

        public Gradient colorGradient { get; set; } = new Gradient();

        public void Clear()
        {
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colors = new GradientColorKey[0];
        private GradientAlphaKey[] alphas = new GradientAlphaKey[0];

        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();

        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
