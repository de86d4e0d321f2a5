// Stand-in for the Unity engine's rendering types: they keep what the plug-in sets and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderingPath { UsePlayerSettings, Forward }
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum LightType { Directional, Point }
    public enum LightShadows { None, Soft }

    public partial class Renderer : Component
    {
        bool m_enabled = true;
        Material[] m_materials = new Material[0];
        // The copies this renderer made when `materials` was read; they are not copied again.
        Material[] m_instances = new Material[0];
        ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        bool m_receiveShadows = true;
        MaterialPropertyBlock m_block;

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        // Nothing is culled: an enabled renderer on an active object counts as seen.
        public bool isVisible => m_enabled && gameObject.activeInHierarchy;

        public ShadowCastingMode shadowCastingMode { get => m_shadowCastingMode; set => m_shadowCastingMode = value; }
        public bool receiveShadows { get => m_receiveShadows; set => m_receiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                Material[] list = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                list[0] = value;
                m_materials = list;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading `materials` gives this renderer its own copies, as in the engine.
        public Material[] materials
        {
            get
            {
                Own();
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        void Own()
        {
            Material[] list = (Material[])m_materials.Clone();
            List<Material> made = new List<Material>(m_instances);
            bool changed = false;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null || made.Contains(list[i])) continue;
                Material copy = new Material(list[i]);
                copy.name = list[i].name + " (Instance)";
                list[i] = copy;
                made.Add(copy);
                changed = true;
            }
            if (!changed) return;
            m_materials = list;
            m_instances = made.ToArray();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? null : properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_block != null) dest.CopyFrom(m_block);
        }

        // The world box of the renderer's mesh; a renderer without one sits as a point at its
        // object's position.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                Bounds world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        internal virtual Mesh BoundsMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Mesh m_sharedMesh;
        Transform[] m_bones = new Transform[0];
        bool m_updateWhenOffscreen;
        bool m_skinnedMotionVectors = true;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public bool updateWhenOffscreen { get => m_updateWhenOffscreen; set => m_updateWhenOffscreen = value; }
        public bool skinnedMotionVectors { get => m_skinnedMotionVectors; set => m_skinnedMotionVectors = value; }

        // No skinning is done: the bake is the shared mesh in its rest pose, scaled by the
        // object's scale when asked.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            mesh.Clear();
            if (m_sharedMesh == null) return;
            Vector3[] verts = m_sharedMesh.vertices;
            if (useScale)
            {
                Vector3 scale = transform.lossyScale;
                for (int i = 0; i < verts.Length; i++) verts[i] = Vector3.Scale(verts[i], scale);
            }
            mesh.vertices = verts;
            mesh.triangles = m_sharedMesh.triangles;
        }

        internal override Mesh BoundsMesh() => m_sharedMesh;
    }

    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        int[] m_triangles = new int[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        Bounds m_bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set => m_triangles = value == null ? new int[0] : (int[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_bindposes.Clone();
            set => m_bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public int vertexCount => m_vertices.Length;
        /// <summary>
        /// The count is fixed at 1 here, while Unity reports the mesh's real number of submeshes;
        /// GetTriangles below likewise gives an empty list for any submesh other than 0.
        /// </summary>
        public int subMeshCount => 1;
        /// <summary>
        /// Fixed at true, so every mesh here can be read, while in Unity a mesh imported without
        /// read/write access reports false.
        /// </summary>
        public bool isReadable => true;

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_vertices);
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            if (submesh == 0) triangles.AddRange(m_triangles);
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_triangles = new int[0];
            m_bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default(Bounds);
                return;
            }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            for (int i = 1; i < m_vertices.Length; i++) b.Encapsulate(m_vertices[i]);
            m_bounds = b;
        }
    }

    public partial class Material : Object
    {
        Shader m_shader;
        Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        Dictionary<int, float> m_floats = new Dictionary<int, float>();
        Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector2> m_offsets = new Dictionary<int, Vector2>();
        Dictionary<int, Vector2> m_scales = new Dictionary<int, Vector2>();
        HashSet<string> m_keywords = new HashSet<string>();
        int m_renderQueue = 2000;

        static readonly int s_color = Shader.PropertyToID("_Color");
        static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_offsets = new Dictionary<int, Vector2>(source.m_offsets);
            m_scales = new Dictionary<int, Vector2>(source.m_scales);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            name = source.name;
        }

        public int renderQueue { get => m_renderQueue; set => m_renderQueue = value; }

        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }
        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }

        public Vector2 mainTextureOffset
        {
            get => m_offsets.TryGetValue(s_mainTex, out Vector2 v) ? v : Vector2.zero;
            set => m_offsets[s_mainTex] = value;
        }

        public Vector2 mainTextureScale
        {
            get => m_scales.TryGetValue(s_mainTex, out Vector2 v) ? v : Vector2.one;
            set => m_scales[s_mainTex] = value;
        }

        // A property counts as present once a value was given to it.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Unity instead asks the material's shader which properties it declares; here a new
        /// material reports none until some value is set on it.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return m_colors.ContainsKey(nameID) || m_floats.ContainsKey(nameID) || m_textures.ContainsKey(nameID)
                || m_offsets.ContainsKey(nameID) || m_scales.ContainsKey(nameID);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : default(Color);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float f) ? f : 0f;

        // Integers are kept as floats, as in the engine.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetTexture(int nameID, Texture value) => m_textures[nameID] = value;
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        // Every shader asked for exists; the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unity gives null for a name it has no shader for; this stub gives null only when the
            // name itself is null.
            if (name == null) return null;
            lock (s_shaders)
            {
                if (!s_shaders.TryGetValue(name, out Shader s) || s == null)
                {
                    s = new Shader();
                    s.name = name;
                    s_shaders[name] = s;
                }
                return s;
            }
        }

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

        /// <summary>
        /// Fixed at true, where Unity reports false for a shader the graphics device cannot run.
        /// </summary>
        public bool isSupported => true;
    }

    public partial class MaterialPropertyBlock
    {
        Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : default(Color);

        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void Clear()
        {
            m_colors.Clear();
            m_floats.Clear();
        }

        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, Color> kv in other.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, float> kv in other.m_floats) m_floats[kv.Key] = kv.Value;
        }
    }

    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        FilterMode m_filterMode = FilterMode.Bilinear;
        TextureWrapMode m_wrapMode = TextureWrapMode.Repeat;

        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get => m_filterMode; set => m_filterMode = value; }
        public TextureWrapMode wrapMode { get => m_wrapMode; set => m_wrapMode = value; }
    }

    public partial class Texture2D : Texture
    {
        Color[] m_pixels;
        bool m_mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_mipChain = mipChain;
            Resize(width, height);
        }

        // The stand-in's own resize, used when an image is loaded into the texture.
        internal void Resize(int width, int height)
        {
            m_width = Mathf.Max(0, width);
            m_height = Mathf.Max(0, height);
            m_pixels = new Color[m_width * m_height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            // A colour array shorter or longer than the texture fills only what fits here, where
            // Unity expects exactly width times height colours; SetPixels32 below does the same.
            System.Array.Copy(colors, m_pixels, Mathf.Min(colors.Length, m_pixels.Length));
        }

        public void SetPixels32(Color32[] colors)
        {
            int n = Mathf.Min(colors.Length, m_pixels.Length);
            for (int i = 0; i < n; i++) m_pixels[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            Color32[] result = new Color32[m_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_pixels[i];
            return result;
        }

        // Pixels are kept as they are set; nothing is uploaded.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies from the active render texture (black where nothing was rendered).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = from != null ? (Color)from.Pixel(x0 + x, y0 + y) : Color.black;
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }
    }

    public static partial class ImageConversion
    {
        // No image is decoded: a PNG's size is read from its header and the texture is resized
        // to it (its pixels stay clear); any other data is not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity also decodes JPG data into the texture; here only a PNG header is read, so JPG
            // data gives false.
            if (tex == null || data == null || data.Length < 24) return false;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < sig.Length; i++)
            {
                if (data[i] != sig[i]) return false;
            }
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            // Apply keeps no state here, so markNonReadable has no effect and GetPixels32 still
            // works afterwards, where Unity would free the readable copy of the pixels.
            tex.Apply(true, markNonReadable);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public partial class RenderTexture : Texture
    {
        static RenderTexture s_active;

        int m_antiAliasing = 1;
        Color32[] m_pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
        }

        public static RenderTexture active { get => s_active; set => s_active = value; }

        public int antiAliasing { get => m_antiAliasing; set => m_antiAliasing = value; }

        public bool Create() => true;

        public void Release()
        {
            m_pixels = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Each call makes a new texture, where Unity hands out a pooled texture of matching
            // size and format when it has one; depthBuffer and format are not kept.
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // This only drops the pixels; Unity returns the texture to its pool for a later
            // GetTemporary.
            if (temp != null) temp.Release();
        }

        // What a camera left in the texture: its clear colour, nothing else is drawn.
        internal void Fill(Color32 c)
        {
            m_pixels = new Color32[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c;
        }

        internal Color32 Pixel(int x, int y)
        {
            if (m_pixels == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return new Color32(0, 0, 0, 0);
            return m_pixels[y * m_width + x];
        }
    }

    public partial class Sprite : Object
    {
        Texture2D m_texture;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // Only the texture is kept; rect, pivot and pixelsPerUnit are dropped, though Unity
            // stores them on the sprite.
            Sprite s = new Sprite();
            s.m_texture = texture;
            return s;
        }

        // With nine-slice borders (left, bottom, right, top in pixels) and a mesh type; neither is kept.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            return Create(texture, rect, pivot, pixelsPerUnit);
        }

        public Texture2D texture => m_texture;
    }

    public partial class Camera : Behaviour
    {
        float m_fieldOfView = 60f;
        float m_nearClipPlane = 0.3f;
        float m_farClipPlane = 1000f;
        float m_depth;
        int m_cullingMask = -1;
        CameraClearFlags m_clearFlags = CameraClearFlags.Skybox;
        Color m_backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        RenderingPath m_renderingPath = RenderingPath.UsePlayerSettings;
        bool m_allowHDR = true;
        bool m_allowMSAA = true;
        RenderTexture m_targetTexture;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        public float fieldOfView { get => m_fieldOfView; set => m_fieldOfView = value; }
        public float nearClipPlane { get => m_nearClipPlane; set => m_nearClipPlane = value; }
        public float farClipPlane { get => m_farClipPlane; set => m_farClipPlane = value; }
        public float depth { get => m_depth; set => m_depth = value; }
        public int cullingMask { get => m_cullingMask; set => m_cullingMask = value; }
        public CameraClearFlags clearFlags { get => m_clearFlags; set => m_clearFlags = value; }
        public Color backgroundColor { get => m_backgroundColor; set => m_backgroundColor = value; }
        public RenderingPath renderingPath { get => m_renderingPath; set => m_renderingPath = value; }
        public bool allowHDR { get => m_allowHDR; set => m_allowHDR = value; }
        public bool allowMSAA { get => m_allowMSAA; set => m_allowMSAA = value; }
        public RenderTexture targetTexture { get => m_targetTexture; set => m_targetTexture = value; }

        public int pixelWidth => m_targetTexture != null ? m_targetTexture.width : Screen.width;
        public int pixelHeight => m_targetTexture != null ? m_targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // A plain perspective projection from the camera's position and rotation: x and y in
        // pixels from the bottom left, z the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = 1f / Mathf.Tan(m_fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float x = local.x * f / aspect / z;
            float y = local.y * f / z;
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        // Nothing is drawn: a solid-colour camera only clears its target to the background.
        public void Render()
        {
            // With Skybox clearing the target is left untouched, where Unity would draw the sky
            // into it.
            if (m_targetTexture != null && m_clearFlags == CameraClearFlags.SolidColor) m_targetTexture.Fill(m_backgroundColor);
        }
    }

    public partial class Light : Behaviour
    {
        LightType m_type = LightType.Point;
        Color m_color = Color.white;
        float m_intensity = 1f;
        float m_range = 10f;
        LightShadows m_shadows = LightShadows.None;
        int m_cullingMask = -1;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
        public int cullingMask { get => m_cullingMask; set => m_cullingMask = value; }
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public static partial class Graphics { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }
    public enum AmbientMode { Skybox, Flat }
}
