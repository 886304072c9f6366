// Stand-in for Unity's rendering types, without drawing: renderers, meshes, line renderers, particle
// systems (their settings as values), materials and shaders, textures with their pixels in memory
// (PNG load and save through StbImageSharp / StbImageWriteSharp), render textures, sprites, lights,
// cameras, canvas, animator and clips, UnityEngine.Rendering and UnityEngine.AI.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering and animation types as plain in-memory state, so game code can
    /// run and tests can inspect what it set. Every particle module struct reads and writes the
    /// same settings object owned by its ParticleSystem. Texture2D, RenderTexture, Graphics.Blit
    /// and ImageConversion all work directly on the internal Pixels array, stored bottom row first.
    /// Shaders are kept in one registry keyed by name, which is refilled after the engine is reset.
    /// AfterClone gives each instantiated object its own collections, so a clone does not alias the
    /// collections of its source.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public static class NavMesh
    {
        // No navmesh is ever baked here.
        public static NavMeshTriangulation CalculateTriangulation()
        {
            return new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };
        }
    }
}

namespace UnityEngine
{
    // ---- renderers and meshes ----

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        // The copy handed out by material; dropped on Instantiate so the copy makes its own.
        [NonSerialized] Material _instance;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // Like Unity, the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared == _instance) return shared;
                _instance = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = _instance;
                return _instance;
            }
        }

        // World bounds: the mesh's local bounds (or a unit cube, as a primitive cube has) through
        // the transform.
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 mn = local.min, mx = local.max;
                Bounds b = new Bounds(transform.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // The arrays are replaced, never changed in place, so copies may share them.
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _triangles = new int[0];

        public Mesh() { }

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }
        public Bounds bounds { get; set; }

        // As in Unity, setting the triangles recalculates the bounds.
        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set { _triangles = (int[])value.Clone(); RecalculateBounds(); }
        }

        // Each vertex gets the sum of its faces' normals (area weighted), normalised. Clockwise
        // triangles face the viewer, as in Unity.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get { return _positions.Length; }
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, p, Math.Min(p.Length, _positions.Length));
                _positions = p;
            }
        }

        // Copies as many as positionCount holds.
        public void SetPositions(Vector3[] positions)
        {
            var p = (Vector3[])_positions.Clone();
            Array.Copy(positions, p, Math.Min(p.Length, positions.Length));
            _positions = p;
        }

        public Vector3 GetPosition(int index) { return _positions[index]; }
    }

    // ---- particles (settings only, nothing is simulated) ----

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public sealed class ParticleSystem : Component
    {
        // What the module structs read and write; Unity's defaults for a new system.
        sealed class Settings
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public int maxParticles = 1000;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
            public Vector3 scale = Vector3.one;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool limitEnabled;
            public float dampen;
            public MinMaxCurve limit = 1f, drag = 0f;
            public bool rotationEnabled;
            public MinMaxCurve rotationZ = 0f;
            public bool noiseEnabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public Settings Copy() { return (Settings)MemberwiseClone(); }
        }

        Settings _s = new Settings();

        public bool isPlaying { get; private set; }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return new RotationOverLifetimeModule(this); } }
        public NoiseModule noise { get { return new NoiseModule(this); } }

        // A new system gets its renderer and, with playOnAwake, starts playing.
        protected internal override void OnAttached()
        {
            base.OnAttached();
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            isPlaying = _s.playOnAwake && gameObject.activeInHierarchy;
        }

        protected internal override void AfterClone()
        {
            base.AfterClone();
            _s = _s.Copy();
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren)) p.isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored: nothing is simulated here, so there are no particles to
            // clear, as Unity does for StopEmittingAndClear.
            foreach (ParticleSystem p in Family(withChildren)) p.isPlaying = false;
        }

        ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }

            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct Burst
        {
            public Burst(float _time, short _count) { time = _time; count = _count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get { return _ps._s.playOnAwake; } set { _ps._s.playOnAwake = value; } }
            public bool loop { get { return _ps._s.loop; } set { _ps._s.loop = value; } }
            public float duration { get { return _ps._s.duration; } set { _ps._s.duration = value; } }
            public MinMaxCurve startLifetime { get { return _ps._s.startLifetime; } set { _ps._s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return _ps._s.startSpeed; } set { _ps._s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return _ps._s.startSize; } set { _ps._s.startSize = value; } }
            public MinMaxCurve startRotation { get { return _ps._s.startRotation; } set { _ps._s.startRotation = value; } }
            public MinMaxCurve gravityModifier { get { return _ps._s.gravityModifier; } set { _ps._s.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return _ps._s.simulationSpace; } set { _ps._s.simulationSpace = value; } }
            public int maxParticles { get { return _ps._s.maxParticles; } set { _ps._s.maxParticles = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve rateOverTime { get { return _ps._s.rateOverTime; } set { _ps._s.rateOverTime = value; } }
            public void SetBursts(Burst[] bursts) { _ps._s.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public ParticleSystemShapeType shapeType { get { return _ps._s.shapeType; } set { _ps._s.shapeType = value; } }
            public float radius { get { return _ps._s.radius; } set { _ps._s.radius = value; } }
            public float angle { get { return _ps._s.angle; } set { _ps._s.angle = value; } }
            public Vector3 scale { get { return _ps._s.scale; } set { _ps._s.scale = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps._s.sizeEnabled; } set { _ps._s.sizeEnabled = value; } }
            public MinMaxCurve size { get { return _ps._s.size; } set { _ps._s.size = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps._s.limitEnabled; } set { _ps._s.limitEnabled = value; } }
            public float dampen { get { return _ps._s.dampen; } set { _ps._s.dampen = value; } }
            public MinMaxCurve limit { get { return _ps._s.limit; } set { _ps._s.limit = value; } }
            public MinMaxCurve drag { get { return _ps._s.drag; } set { _ps._s.drag = value; } }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps._s.rotationEnabled; } set { _ps._s.rotationEnabled = value; } }
            public MinMaxCurve z { get { return _ps._s.rotationZ; } set { _ps._s.rotationZ = value; } }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps._s.noiseEnabled; } set { _ps._s.noiseEnabled = value; } }
            public MinMaxCurve strength { get { return _ps._s.strength; } set { _ps._s.strength = value; } }
            public float frequency { get { return _ps._s.frequency; } set { _ps._s.frequency = value; } }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    // ---- materials and shaders ----

    public sealed class Shader : Object
    {
        public const string LitName = "Universal Render Pipeline/Lit";
        // The properties URP/Lit declares, for Material.HasProperty.
        static readonly HashSet<string> LitProperties = new HashSet<string>
        {
            "_BaseColor", "_BaseMap", "_Smoothness", "_Metallic", "_EmissionColor", "_EmissionMap", "_MainTex",
            "_Color", "_Cull", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite"
        };
        // One instance per name, made again once destroyed (EngineLoop.Reset destroys everything).
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();

        // The properties a shader the game loads declares (Load).
        readonly HashSet<string> _properties = new HashSet<string>();
        bool _supported, _loaded;

        Shader() { }

        public bool isSupported { get { return _supported; } }

        // The game's own shaders: URP/Lit and those the game has loaded (Load).
        public static Shader Find(string name)
        {
            if (name == LitName) return Named(LitName, true);
            return name != null && _byName.TryGetValue(name, out Shader s) && s != null && s._loaded ? s : null;
        }

        /// <summary>
        /// Stand-in extra (not Unity API), for the game's part: loads one of the game's own shaders,
        /// declaring its properties; Find knows it from then on, until the engine is reset.
        /// </summary>
        public static Shader Load(string name, params string[] properties)
        {
            Shader s = Named(name, true);
            s._supported = s._loaded = true;
            s._properties.UnionWith(properties);
            return s;
        }

        /// <summary>
        /// Stand-in extra (not Unity API), for the AssetBundle loader and tests: the shader of that
        /// name, made once. URP/Lit is always supported; for other names "supported" applies when it
        /// is first made. Find knows URP/Lit and the shaders made by Load only.
        /// </summary>
        public static Shader Named(string name, bool supported)
        {
            name = name ?? "";
            if (_byName.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name, _supported = supported || name == LitName };
            _byName[name] = s;
            return s;
        }

        internal bool Declares(string property) { return (name == LitName ? LitProperties : _properties).Contains(property); }
    }

    public class Material : Object
    {
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _floats = new Dictionary<string, float>(source._floats);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        // Geometry queue unless set.
        public int renderQueue { get; set; } = 2000;

        // The main colour and texture: URP's names when present, else the built-in ones.
        public Color color
        {
            get { return GetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color"); }
            set { SetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex"); }
            set { SetTexture(HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex", value); }
        }

        // Set on this material, or declared by its shader.
        public bool HasProperty(string name)
        {
            return _colors.ContainsKey(name) || _textures.ContainsKey(name) || _floats.ContainsKey(name)
                || shader != null && shader.Declares(name);
        }

        // Unset: white for the main colour (the shader default), else zero.
        public Color GetColor(string name)
        {
            if (_colors.TryGetValue(name, out Color c)) return c;
            return name == "_BaseColor" || name == "_Color" ? Color.white : default(Color);
        }
        public void SetColor(string name, Color value) { _colors[name] = value; }

        public Texture GetTexture(string name) { return _textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture value) { _textures[name] = value; }

        public float GetFloat(string name) { return _floats.TryGetValue(name, out float f) ? f : 0f; }
        public void SetFloat(string name, float value) { _floats[name] = value; }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        protected internal override void AfterClone()
        {
            base.AfterClone();
            _colors = new Dictionary<string, Color>(_colors);
            _textures = new Dictionary<string, Texture>(_textures);
            _floats = new Dictionary<string, float>(_floats);
            _keywords = new HashSet<string>(_keywords);
        }
    }

    // ---- textures ----

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        // 8-bit RGBA pixels, row 0 at the bottom as in Unity.
        internal Color32[] Pixels = new Color32[0];

        protected Texture() { }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        // New size, cleared pixels.
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }

        protected internal override void AfterClone()
        {
            base.AfterClone();
            Pixels = (Color32[])Pixels.Clone();
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored, and the texture always holds
        /// 8-bit RGBA pixels with no mip levels, whatever Unity would allocate for them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }

        public Color[] GetPixels()
        {
            var c = new Color[Pixels.Length];
            for (int i = 0; i < c.Length; i++) c[i] = Pixels[i];
            return c;
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Pixels, Pixels.Length); }

        public Color GetPixel(int x, int y) { return Pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { Pixels[Index(x, y)] = color; }

        // Outside the texture, coordinates repeat or clamp by wrapMode.
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % width + width) % width; y = (y % height + height) % height; }
            else { x = Math.Min(Math.Max(x, 0), width - 1); y = Math.Min(Math.Max(y, 0), height - 1); }
            return y * width + x;
        }

        // The pixels live in memory only, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies a region of RenderTexture.active to (destX, destY); parts outside either are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture, Unity reads from the screen; this stub leaves the
            // pixels unchanged instead.
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.width || fy >= src.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    Pixels[ty * width + tx] = src.Pixels[fy * src.width + fx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Every call makes a new texture, and the format and readWrite arguments are ignored,
            // whereas Unity may hand back a pooled texture in the requested format.
            return new RenderTexture(width, height, depthBuffer);
        }

        // Nothing is pooled: a released texture is simply destroyed.
        public static void ReleaseTemporary(RenderTexture temp) { DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled to dest's size by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest gives nothing here, whereas Unity then blits to the screen.
            if (dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Math.Min(source.height - 1, (int)((y + 0.5f) * source.height / dest.height));
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((x + 0.5f) * source.width / dest.width));
                    dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG/JPG into tex, resizing it; false when the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, so the pixels stay readable afterwards, unlike Unity.
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            tex.Resize(img.Width, img.Height);
            // The file's first row is the top; Unity's row 0 is the bottom.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.Pixels[(h - 1 - y) * w + x];
                    int d = (y * w + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Nothing is packed into atlases here, so the texture rect is the sprite's rect.
        public Rect textureRect { get { return rect; } }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default(Vector4));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // The pivot, extrude and meshType arguments are dropped; Unity keeps the pivot, but
            // this stub offers no way to read it back.
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    // ---- lights, cameras, canvas ----

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    // No lightmaps are baked here.
    public sealed class LightmapData { }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public sealed class Camera : Behaviour
    {
        // The viewport, normalised.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // The MainCamera tag is not checked, whereas Unity's Camera.main only returns a
                // camera carrying that tag.
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    // ---- animation ----

    public enum HumanBodyBones { Spine = 7 }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] _clips;

        /// <summary>Stand-in extra (not Unity API): a controller whose states play these clips.</summary>
        public RuntimeAnimatorController(params AnimationClip[] clips) { _clips = clips ?? new AnimationClip[0]; }

        public virtual AnimationClip[] animationClips { get { return (AnimationClip[])_clips.Clone(); } }
    }

    // Replaces a controller's clips by original clip.
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        RuntimeAnimatorController _controller;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return _controller; }
            set { _controller = value; _overrides.Clear(); }
        }

        // Each distinct original clip once.
        List<AnimationClip> Originals()
        {
            var list = new List<AnimationClip>();
            if (_controller != null)
                foreach (AnimationClip c in _controller.animationClips)
                    if (c != null && !list.Contains(c)) list.Add(c);
            return list;
        }

        // The original clips with their overrides applied.
        public override AnimationClip[] animationClips
        {
            get { return Originals().ConvertAll(c => this[c]).ToArray(); }
        }

        // The override, or the original when none is set.
        public AnimationClip this[AnimationClip original]
        {
            get { return _overrides.TryGetValue(original, out AnimationClip o) && o != null ? o : original; }
            set { if (value == null) _overrides.Remove(original); else _overrides[original] = value; }
        }

        // One pair per original clip; the value is null where nothing overrides it.
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip c in Originals())
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, _overrides.TryGetValue(c, out AnimationClip o) ? o : null));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in overrides)
                if (p.Key != null) this[p.Key] = p.Value;
        }

        protected internal override void AfterClone()
        {
            base.AfterClone();
            _overrides = new Dictionary<AnimationClip, AnimationClip>(_overrides);
        }
    }

    public sealed class Animator : Behaviour
    {
        List<int> _triggers = new List<int>();
        Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();

        /// <summary>Stand-in extra: every trigger set so far, oldest first.</summary>
        public IReadOnlyList<int> Triggers { get { return _triggers; } }

        public void SetTrigger(int id) { _triggers.Add(id); }

        // Human once a bone is mapped.
        public bool isHuman { get { return _bones.Count > 0; } }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return _bones.TryGetValue(humanBoneId, out Transform t) ? t : null;
        }

        /// <summary>Stand-in extra (not Unity API): maps a human bone, as an avatar would.</summary>
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) { _bones[humanBoneId] = bone; }

        protected internal override void AfterClone()
        {
            base.AfterClone();
            _triggers = new List<int>(_triggers);
            _bones = new Dictionary<HumanBodyBones, Transform>(_bones);
        }
    }
}
