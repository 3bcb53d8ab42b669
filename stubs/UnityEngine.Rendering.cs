// Stand-in for the Unity engine's rendering types: renderers, lights, particle systems with their
// module views, materials and shaders with property lists, textures holding real pixels, Graphics.Blit
// and meshes that compute their normals and bounds. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>Returns a copy of the array, as the engine does.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value }.Concat(materials.Skip(1)).ToArray();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = (Transform[])value.Clone();
        }
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Sprite : Object
    {
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    /// <summary>The modules are struct views: setting a property on a copy writes through to the system.</summary>
    public sealed class ParticleSystem : Component
    {
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal bool lifetimeEnabled, trailsEnabled;
        internal MinMaxGradient lifetimeColor = new MinMaxGradient(Color.white);
        internal MinMaxGradient trailLifetimeColor = new MinMaxGradient(Color.white);
        internal MinMaxGradient trailColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public TrailModule trails => new TrailModule(this);

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system) => this.system = system;

            public bool enabled
            {
                get => system.lifetimeEnabled;
                set => system.lifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.lifetimeColor;
                set => system.lifetimeColor = value;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem system;

            internal TrailModule(ParticleSystem system) => this.system = system;

            public bool enabled
            {
                get => system.trailsEnabled;
                set => system.trailsEnabled = value;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => system.trailLifetimeColor;
                set => system.trailLifetimeColor = value;
            }

            public MinMaxGradient colorOverTrail
            {
                get => system.trailColor;
                set => system.trailColor = value;
            }
        }
    }

    public class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] properties;

        /// <summary>The stand-in's shaders are made by the game's content with their property lists.</summary>
        public Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public int GetPropertyCount() => properties.Length;

        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        internal bool Has(string propertyName) => properties.Any(p => p.name == propertyName);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private string[] keywords = Array.Empty<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>Copies the shader and every value.</summary>
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
            keywords = source.shaderKeywords;
        }

        public Shader shader { get; set; }

        public string[] shaderKeywords
        {
            get => (string[])keywords.Clone();
            set => keywords = (string[])value.Clone();
        }

        public bool HasProperty(string name) => shader && shader.Has(name);

        public Color GetColor(string name) => values.TryGetValue(name, out object value) && value is Color color ? color : default;

        public void SetColor(string name, Color value) => values[name] = value;

        public Texture GetTexture(string name) => values.TryGetValue(name, out object value) ? value as Texture : null;

        public void SetTexture(string name, Texture value) => values[name] = value;

        public float GetFloat(string name) => values.TryGetValue(name, out object value) && value is float f ? f : 0f;

        public void SetFloat(string name, float value) => values[name] = value;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (KeyValuePair<string, object> pair in mat.values)
                values[pair.Key] = pair.Value;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : base(width, height)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        /// <summary>
        /// The format, mip-chain and linear arguments are ignored by every constructor here. Each
        /// texture is just width times height colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return white;
            }
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        /// <summary>
        /// The index is not wrapped or clamped by wrapMode as in Unity. A coordinate out of range
        /// throws or lands on another row.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public void Apply()
        {
            // The pixels are the texture; there is no GPU copy to upload to.
        }

        /// <summary>Reads a block of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            // Unity reads from the screen when no render texture is active; this stub throws
            // instead.
            if (!active)
                throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = active.pixels[((int)source.y + y) * active.width + (int)source.x + x];
            }
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth buffer and format are ignored, and each call makes a new texture. Unity reuses
        /// textures from a pool, and ReleaseTemporary returns them to it rather than destroying
        /// them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, sampled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
            }
        }
    }

    public class Mesh : Object
    {
        private Vector3[] vertexList = Array.Empty<Vector3>();
        private Vector3[] normalList = Array.Empty<Vector3>();
        private Vector2[] uvList = Array.Empty<Vector2>();
        private int[] triangleList = Array.Empty<int>();

        public Vector3[] vertices
        {
            get => (Vector3[])vertexList.Clone();
            set => vertexList = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalList.Clone();
            set => normalList = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvList.Clone();
            set => uvList = (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get => (int[])triangleList.Clone();
            // Unity recalculates the bounds when triangles are assigned; this stub leaves the
            // bounds until RecalculateBounds is called.
            set => triangleList = (int[])value.Clone();
        }

        public Bounds bounds { get; set; }

        /// <summary>
        /// Each vertex takes the area-weighted sum of its triangles' normals. Vertices are not welded,
        /// so two vertices at one position on a seam can get different normals.
        /// </summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexList.Length];
            for (int i = 0; i + 2 < triangleList.Length; i += 3)
            {
                int a = triangleList[i], b = triangleList[i + 1], c = triangleList[i + 2];
                Vector3 face = Vector3.Cross(vertexList[b] - vertexList[a], vertexList[c] - vertexList[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            normalList = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertexList.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertexList.Aggregate(Vector3.Min), max = vertexList.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
