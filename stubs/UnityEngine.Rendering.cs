// Stand-in for Unity's rendering types (Renderer, MeshRenderer, MeshFilter, LineRenderer, Light,
// MaterialPropertyBlock, Material, Shader, Texture2D, Mesh and the UnityEngine.Rendering enums), which
// only run inside Unity. Nothing is drawn: each keeps the state it is given. Shader.Find knows the
// shaders of a URP project that RatioMod asks for, with the properties they declare.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A renderer keeps one private property block that GetPropertyBlock copies out and
    /// SetPropertyBlock copies in. A material keeps a value only for a name its shader declares in
    /// the table Shader.Find reads.
    /// </summary>
    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();

        public Material sharedMaterial { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(_properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _properties.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, value); }
        }

        public float startWidth { get; set; }

        public float endWidth { get; set; }

        public int numCapVertices { get; set; }

        public LineAlignment alignment { get; set; }

        public Color startColor { get; set; }

        public Color endColor { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, _positions, System.Math.Min(positions.Length, _positions.Length));
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }

        public Color color { get; set; }

        public float range { get; set; }

        public float intensity { get; set; }

        public LightShadows shadows { get; set; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (KeyValuePair<string, Color> entry in other._colors)
            {
                _colors[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// Keeps a value only for a property its shader declares; others are ignored, as in Unity.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }

        public int renderQueue { get; set; }

        public bool HasProperty(string name)
        {
            return shader.Properties.Contains(name);
        }

        public void SetColor(string name, Color value)
        {
            SetValue(name, value);
        }

        public void SetFloat(string name, float value)
        {
            SetValue(name, value);
        }

        public void SetInt(string name, int value)
        {
            SetValue(name, (float)value);
        }

        public void SetTexture(string name, Texture value)
        {
            SetValue(name, value);
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        private void SetValue(string name, object value)
        {
            if (HasProperty(name))
            {
                _values[name] = value;
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Declared = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Unlit"] = new string[]
            {
                "_BaseMap", "_BaseColor", "_Color", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend",
                "_SrcBlendAlpha", "_DstBlendAlpha", "_Cull", "_ZWrite", "_ZTest", "_AlphaClip"
            },
            ["Sprites/Default"] = new string[] { "_MainTex", "_Color" }
        };

        internal HashSet<string> Properties { get; private set; }

        /// <summary>
        /// Always true in this stub, while Unity gives false for a shader the current graphics
        /// hardware cannot run.
        /// </summary>
        public bool isSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Null for a shader the project does not have.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Declared.TryGetValue(name, out string[] properties))
            {
                return null;
            }

            // Every call builds a new Shader, so two finds of one name are not ==, while Unity
            // returns the same loaded shader each time.
            return new Shader { name = name, Properties = new HashSet<string>(properties) };
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored and only colours are kept, while Unity
        /// stores pixels in that format and builds mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        /// <summary>
        /// Uploads the pixels to the GPU in Unity; the stand-in has none.
        /// </summary>
        public void Apply()
        {
        }
    }

    /// <summary>
    /// The stand-in draws nothing, so normals and bounds are never read and are not computed.
    /// </summary>
    public class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; }

        public Il2CppStructArray<Vector2> uv { get; set; }

        public Il2CppStructArray<int> triangles { get; set; }

        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LineAlignment
    {
        View = 0
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        LessEqual = 4
    }
}
