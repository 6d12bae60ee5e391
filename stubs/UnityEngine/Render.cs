// Stand-in for Unity (UnityEngine): Render. Plain own code written from the plug-in's calls.
// Nothing is drawn: these types hold their data and never throw.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public class Camera : Behaviour
    {
        // enabled cameras, in the order they were enabled
        static readonly List<Camera> enabledCameras = new List<Camera>();

        /// <summary>The first live, enabled camera.</summary>
        public static Camera main => enabledCameras.Count > 0 ? enabledCameras[0] : null;
        public static Camera.CameraCallback onPreCull;
        public static Camera.CameraCallback onPostRender;
        public delegate void CameraCallback(Camera cam);

        void OnEnable() => enabledCameras.Add(this);
        void OnDisable() => enabledCameras.Remove(this);

        /// <summary>A rendered frame: each live camera's pre-cull, then its post-render callback.</summary>
        internal static void Render()
        {
            // Both callbacks run back to back for each camera, with no culling or drawing between
            // them, unlike Unity, where they fire around the camera's real cull and render.
            foreach (var cam in enabledCameras.ToArray())
            {
                if (!cam.isActiveAndEnabled) continue;
                Engine.Guard(() => onPreCull?.Invoke(cam));
                Engine.Guard(() => onPostRender?.Invoke(cam));
            }
        }
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG (8-bit RGB or RGBA, not interlaced) into tex; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also decodes JPG and other PNG kinds such as palette, grey and
            // 16-bit; this stub gives false for those.
            if (tex == null || data == null) return false;
            try
            {
                var pixels = DecodePng(data, out int w, out int h);
                if (pixels == null) return false;
                tex.Load(w, h, pixels);
                return true;
            }
            catch (Exception) { return false; }
        }

        static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (d[i] != signature[i]) return null;
            int depth = 0, colourType = 0, interlace = 0;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= d.Length;)
            {
                int len = BigEndian(d, pos), body = pos + 8;
                string kind = Encoding.ASCII.GetString(d, pos + 4, 4);
                if (len < 0 || body + len > d.Length) return null;
                if (kind == "IHDR" && len >= 13)
                {
                    w = BigEndian(d, body); h = BigEndian(d, body + 4);
                    depth = d[body + 8]; colourType = d[body + 9]; interlace = d[body + 12];
                }
                else if (kind == "IDAT") idat.Write(d, body, len);
                else if (kind == "IEND") break;
                pos = body + len + 4;  // past the CRC
            }
            if (depth != 8 || (colourType != 2 && colourType != 6) || interlace != 0 || w <= 0 || h <= 0 || idat.Length < 2) return null;
            int bpp = colourType == 6 ? 4 : 3;
            long stride = (long)w * bpp;
            if ((stride + 1) * h > 1 << 28) return null;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 2;  // the zlib header; the deflate data follows
            using (var z = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return null;
            }
            var pixels = new Color32[w * h];
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                long start = y * (stride + 1);
                int filter = raw[start];
                Array.Copy(raw, start + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int predictor;
                    switch (filter)
                    {
                        case 0: predictor = 0; break;
                        case 1: predictor = a; break;
                        case 2: predictor = b; break;
                        case 3: predictor = (a + b) >> 1; break;
                        case 4: predictor = Paeth(a, b, c); break;
                        default: return null;
                    }
                    cur[i] = (byte)(cur[i] + predictor);
                }
                // PNG rows run top down, a texture's bottom up
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                    pixels[row + x] = new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255);
                var swap = prev; prev = cur; cur = swap;
            }
            return pixels;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
    }

    public enum LightShadows
    {
        None = 0,
    }

    public enum LightType
    {
        Point = 2,
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>The shader of that name, never null.</summary>
        public static Shader Find(string name)
        {
            string key = name ?? "";
            if (!shaders.TryGetValue(key, out var s)) shaders[key] = s = new Shader { name = key };
            return s;
        }
    }

    /// <summary>A shader and the values set on it.</summary>
    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        internal override void OnCopied()
        {
            values = new Dictionary<string, object>(values);
            keywords = new HashSet<string>(keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>True for a property that was set.</summary>
        public bool HasProperty(string name) => name != null && values.ContainsKey(name);
        public void EnableKeyword(string keyword) { if (keyword != null) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) keywords.Remove(keyword); }

        void Set(string name, object value) { if (name != null) values[name] = value; }
        T Get<T>(string name, T absent) => name != null && values.TryGetValue(name, out var v) && v is T t ? t : absent;

        // Unity keeps ints as floats.
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInt(string name, int value) => Set(name, (float)value);
        public float GetFloat(string name) => Get(name, 0f);
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public Color color { get => Get("_Color", Color.white); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public MaterialPropertyBlock() { }
        public void SetColor(string name, Color value) { if (name != null) values[name] = value; }
        public void SetVector(string name, Vector4 value) { if (name != null) values[name] = value; }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    /// <summary>Vertex channels, triangles per sub-mesh and skinning data. The array properties
    /// hand out and take copies, as Unity's do.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Color[] cols = new Color[0];
        Vector2[][] uvs = new Vector2[8][];
        List<int[]> tris = new List<int[]> { new int[0] };
        Matrix4x4[] poses = new Matrix4x4[0];
        BoneWeight[] weights = new BoneWeight[0];

        public Mesh() { }

        internal override void OnCopied()
        {
            uvs = (Vector2[][])uvs.Clone();
            tris = new List<int[]>(tris);
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(poses); set => poses = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        /// <summary>Every sub-mesh's triangles; setting them makes one sub-mesh.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var t in tris) all.AddRange(t); return all.ToArray(); }
            // Indices aren't checked against the vertex count here, unlike Unity, which reports an
            // error for triangles that reference vertices out of range.
            set => tris = new List<int[]> { Copy(value) };
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices?.ToArray() ?? new Vector3[0];
        public void SetColors(List<Color> inColors) => cols = inColors?.ToArray() ?? new Color[0];
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel >= 0 && channel < this.uvs.Length) this.uvs[channel] = uvs?.ToArray() ?? new Vector2[0];
        }
        public void SetTriangles(List<int> triangles, int submesh)
        {
            // A sub-mesh index past the end grows the list here, unlike Unity, which reports an
            // error unless subMeshCount was raised first.
            if (submesh < 0) return;
            while (tris.Count <= submesh) tris.Add(new int[0]);
            tris[submesh] = triangles?.ToArray() ?? new int[0];
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0];
            uvs = new Vector2[8][]; tris = new List<int[]> { new int[0] };
            poses = new Matrix4x4[0]; weights = new BoneWeight[0];
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Each vertex's normal from the faces around it, weighted by their area.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in tris)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    // clockwise seen from the front, in Unity's left-handed space
                    var face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        internal void CopyFrom(Mesh src)
        {
            verts = src.verts; norms = src.norms; cols = src.cols;
            uvs = (Vector2[][])src.uvs.Clone();
            tris = new List<int[]>(src.tris);
            poses = src.poses; weights = src.weights;
            bounds = src.bounds; indexFormat = src.indexFormat;
        }
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest?.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Transform[] bones { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }

        /// <summary>Copies the shared mesh (the pose isn't applied).</summary>
        public void BakeMesh(Mesh mesh)
        {
            // Unity skins the vertices to the bones' current pose, while this stub copies the
            // shared mesh's data unchanged.
            if (mesh != null && sharedMesh) mesh.CopyFrom(sharedMesh);
        }
    }

    public class ParticleSystem : Component
    {
        // module settings, kept on the system so copies of the module structs write through
        [SerializeField] MinMaxCurve gravityModifier, startRotation, limit, size, startSize, startLifetime, startSpeed, drag;
        [SerializeField] MinMaxGradient startColor, colorOverLife;
        [SerializeField] bool limitEnabled, sizeEnabled, colorEnabled, emissionEnabled = true, dragBySize, dragByVelocity;
        [SerializeField] int maxParticles = 1000;
        [SerializeField] float dampen, radius;
        [SerializeField] Vector3 shapeRotation;
        [SerializeField] ParticleSystemShapeType shapeType;

        /// <summary>Nothing simulates or draws particles here.</summary>
        public void Emit(int count) { }
        public void Emit(ParticleSystem.EmitParams emitParams, int count) { }

        public ParticleSystem.MainModule main => new MainModule(this);
        public ParticleSystem.ShapeModule shape => new ShapeModule(this);
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ParticleSystem.EmissionModule emission => new EmissionModule(this);
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 velocity { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystem.MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystem.MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public ParticleSystem.MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystem.MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public ParticleSystem.MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public ParticleSystem.MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public ParticleSystem.MinMaxGradient color { get => ps.colorOverLife; set => ps.colorOverLife = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public float radius { get => ps.radius; set => ps.radius = value; }
            public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public float dampen { get => ps.dampen; set => ps.dampen = value; }
            public bool enabled { get => ps.limitEnabled; set => ps.limitEnabled = value; }
            public ParticleSystem.MinMaxCurve limit { get => ps.limit; set => ps.limit = value; }
            public ParticleSystem.MinMaxCurve drag { get => ps.drag; set => ps.drag = value; }
            public bool multiplyDragByParticleSize { get => ps.dragBySize; set => ps.dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => ps.dragByVelocity; set => ps.dragByVelocity = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystem.MinMaxCurve size { get => ps.size; set => ps.size = value; }
            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
        }

        /// <summary>A constant, a random range, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator ParticleSystem.MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A constant colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator ParticleSystem.MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public enum ParticleSystemRenderMode
    {
        Stretch = 1,
    }

    public class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public float velocityScale { get; set; }
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Circle = 10,
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The pivot argument is ignored here, unlike Unity, which keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
    }

    public class Texture : Object
    {
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int height { get; set; }
        public int width { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
    }

    /// <summary>Pixels kept bottom row first, as in Unity.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white, black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            mips = mipChain;
            Resize(width, height);
        }

        bool mips;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        void Resize(int w, int h)
        {
            width = Math.Max(0, w);
            height = Math.Max(0, h);
            pixels = new Color[width * height];
            int levels = 1;
            for (int s = Math.Max(width, height); mips && s > 1; s >>= 1) levels++;
            mipmapCount = levels;
        }

        internal override void OnCopied() { pixels = (Color[])pixels.Clone(); }

        internal void Load(int w, int h, Color32[] px)
        {
            format = TextureFormat.RGBA32;
            Resize(w, h);
            SetPixels32(px, 0);
        }

        public static Texture2D whiteTexture => white ?? (white = Filled(Color.white));
        public static Texture2D blackTexture => black ?? (black = Filled(Color.clear));

        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        public void SetPixels(Color[] colors)
        {
            if (colors != null) Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }
        /// <summary>Only the full-size level is kept.</summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || miplevel != 0) return;
            for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Nothing is uploaded and no mip levels are rebuilt here, unlike Unity, which sends the
        /// pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1,
    }

    public enum CompareFunction
    {
        Always = 8,
    }

    public enum CullMode
    {
        Off = 0,
    }

    public enum IndexFormat
    {
        UInt32 = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
