// Stand-in for Unity rendering types: Camera, Screen, Canvas, renderers, Material, Shader, textures, Sprite, Gradient (they hold what is set on them).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>The screen size in pixels; the host may set it (default 1920 x 1080).</summary>
    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window or display;
        /// this stub gives a fixed 1920 x 1080 that the host may overwrite, so every screen-space
        /// result here depends on these two values.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        [SerializeField] private float m_fieldOfView = 60f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera"; failing that, the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera fallback = null;
                foreach (Camera c in Engine.s_cameras)
                {
                    if (c.m_destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                    if (fallback == null) fallback = c;
                }
                // Unity's Camera.main gives null when no enabled camera is tagged MainCamera; this
                // stub falls back to the first enabled camera on an active object, so code under
                // test gets a camera where Unity would give null.
                return fallback;
            }
        }

        /// <summary>
        /// Perspective projection from where the camera stands and looks: x, y in pixels of Screen.width x Screen.height (origin
        /// bottom left), z the depth along the view (negative behind the camera, where x and y come out mirrored).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float depth = local.z;
            // Unlike Unity, this always projects in perspective over the whole Screen, ignoring
            // the camera's viewport rect and any orthographic mode; with the defaults the focal
            // length is 540 / tan 30° ≈ 935.3, so a point 10 m ahead and 1 m up lands at y ≈ 540 +
            // 0.1 × 935.3 ≈ 633.5.
            float focal = Screen.height * 0.5f / (float)Math.Tan(m_fieldOfView * Mathf.Deg2Rad * 0.5f);
            float z = Math.Abs(depth) < 1E-6f ? (depth < 0f ? -1E-6f : 1E-6f) : depth;
            return new Vector3(Screen.width * 0.5f + local.x / z * focal, Screen.height * 0.5f + local.y / z * focal, depth);
        }
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private float m_scaleFactor = 1f;

        public float scaleFactor
        {
            get => m_scaleFactor;
            set => m_scaleFactor = value;
        }
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>The shader of that name (one instance per name).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity's Shader.Find gives null for a name it cannot find; this stub makes and keeps
            // a shader for any non-null name, so Find never fails here and two calls with one name
            // return the same instance.
            if (!s_shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                s_shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_ids.Count + 1;
                    s_ids[name] = id;
                }
                return id;
            }
        }
    }

    /// <summary>Holds its colours by property id; HasProperty is true for _Color, _EmissionColor, _MainTex and anything set.</summary>
    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private readonly HashSet<int> m_properties = new HashSet<int>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_colors[ColorId] = Color.white;
            m_colors[EmissionId] = Color.black;
            m_properties.Add(ColorId);
            m_properties.Add(EmissionId);
            m_properties.Add(MainTexId);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_properties = new HashSet<int>(source.m_properties);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; } = Vector2.zero;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_properties.Contains(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value)
        {
            m_colors[nameID] = value;
            m_properties.Add(nameID);
        }

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : Color.black;

        internal override Object CloneAsset() => new Material(this);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Holds its pixels (row by row from the bottom left).</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // mipChain is ignored and format only stored: the stub keeps one level of full Color
            // values whatever is asked, unlike Unity, which allocates the mip levels in the given
            // format.
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("SetPixels: the array must hold width x height colours");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>Nothing to upload: the stand-in has no GPU copy, the pixels are already held.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        internal override Object CloneAsset()
        {
            var copy = new Texture2D(width, height, format, false) { filterMode = filterMode, wrapMode = wrapMode };
            copy.SetPixels(m_pixels);
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>In pixels from the rect's bottom left, as in Unity.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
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

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_colorKeys.Clone();
            set => m_colorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_alphaKeys.Clone();
            set => m_alphaKeys = Sorted(value, k => k.time);
        }

        /// <summary>A copy of the keys (none for null) sorted by time.</summary>
        private static TKey[] Sorted<TKey>(TKey[] keys, Func<TKey, float> timeOf)
        {
            var copy = (TKey[])(keys ?? new TKey[0]).Clone();
            Array.Sort(copy, (a, b) => timeOf(a).CompareTo(timeOf(b)));
            return copy;
        }
    }

    /// <summary>
    /// Holds its materials. materials gives per-renderer copies, made on the first read; sharedMaterial the original.
    /// The stand-in has no meshes: localBounds is the mesh's box in local space (default a 1 m cube at the origin).
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_enabled = true;
        [SerializeField] private Material[] m_materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private bool m_receiveShadows = true;
        [SerializeField] private Bounds m_localBounds = new Bounds(Vector3.zero, Vector3.one);
        private bool m_instanced;

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_shadowCastingMode;
            set => m_shadowCastingMode = value;
        }

        public bool receiveShadows
        {
            get => m_receiveShadows;
            set => m_receiveShadows = value;
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                m_materials = new[] { value };
                m_instanced = false;
            }
        }

        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                    {
                        if (m_materials[i] != null)
                            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                    }
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                m_materials = (Material[])(value ?? new Material[0]).Clone();
                m_instanced = true;
            }
        }

        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Bounds localBounds
        {
            get => m_localBounds;
            set => m_localBounds = value;
        }

        /// <summary>The world-space box around localBounds as placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 c = m_localBounds.center, e = m_localBounds.extents;
                var b = new Bounds(t.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Holds its positions, widths, gradient and drawing settings.</summary>
    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_positions = new Vector3[0];
        [SerializeField] private float m_widthMultiplier = 1f;
        [SerializeField] private Gradient m_colorGradient = new Gradient();
        [SerializeField] private LineAlignment m_alignment = LineAlignment.View;
        [SerializeField] private LineTextureMode m_textureMode = LineTextureMode.Stretch;
        [SerializeField] private int m_numCapVertices;
        [SerializeField] private int m_numCornerVertices;
        [SerializeField] private bool m_useWorldSpace = true;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        /// <summary>Sets the first positionCount positions from the array.</summary>
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(positions, m_positions, n);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];

        public float widthMultiplier
        {
            get => m_widthMultiplier;
            set => m_widthMultiplier = value;
        }

        public Gradient colorGradient
        {
            get => m_colorGradient;
            set => m_colorGradient = value;
        }

        public LineAlignment alignment
        {
            get => m_alignment;
            set => m_alignment = value;
        }

        public LineTextureMode textureMode
        {
            get => m_textureMode;
            set => m_textureMode = value;
        }

        public int numCapVertices
        {
            get => m_numCapVertices;
            set => m_numCapVertices = value;
        }

        public int numCornerVertices
        {
            get => m_numCornerVertices;
            set => m_numCornerVertices = value;
        }

        public bool useWorldSpace
        {
            get => m_useWorldSpace;
            set => m_useWorldSpace = value;
        }
    }
}
