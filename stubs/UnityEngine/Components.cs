// Stand-in for Unity's built-in components and assets that BossAdd touches: renderers, materials,
// particles, lights, line renderers, text meshes, sprites and textures hold their data and draw nothing;
// Rigidbody, Collider and Physics work against a ground height; PlayerPrefs keeps values in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name makes a new shader, so this never returns null, where Unity returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; m_colors["_Color"] = new Color(1f, 1f, 1f, 1f); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var k in source.m_keywords) m_keywords.Add(k);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => m_colors.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : new Color(0f, 0f, 0f, 1f);
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        /// <summary>Adds a colour property, as a shader that declares it would have.</summary>
        public Material WithProperty(string name, Color value) { m_colors[name] = value; return this; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : new Color(0f, 0f, 0f, 1f);
    }

    public class Renderer : Component
    {
        public Material[] m_materials = new Material[0];
        public Vector3 m_size = Vector3.one;
        [NonSerialized] private MaterialPropertyBlock m_block;
        public bool enabled = true;

        public Material[] sharedMaterials { get => m_materials.ToArray(); set => m_materials = value?.ToArray() ?? new Material[0]; }
        public Material sharedMaterial { get => m_materials.FirstOrDefault(); set => m_materials = new[] { value }; }
        public Material material
        {
            get
            {
                // The first material is copied on every read, so each access gives a new instance
                // and detaches the one handed out before. Unity copies once and then returns the
                // same instance.
                if (m_materials.Length > 0 && m_materials[0] != null) m_materials[0] = new Material(m_materials[0]);
                return m_materials.FirstOrDefault();
            }
            set => m_materials = new[] { value };
        }
        /// <summary>
        /// The bounds are a box of m_size scaled by lossyScale around the position, with rotation
        /// ignored, where Unity takes the world bounds of the mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(m_size, transform.lossyScale));
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.m_colors.Clear();
            if (m_block != null) foreach (var kv in m_block.m_colors) block.m_colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            m_block = new MaterialPropertyBlock();
            foreach (var kv in block.m_colors) m_block.m_colors[kv.Key] = kv.Value;
        }
    }

    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        public bool loop;
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = new Color(1f, 1f, 1f, 1f), endColor = new Color(1f, 1f, 1f, 1f);
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, m_positions.Length); i++) m_positions[i] = positions[i]; }
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public sealed class Light : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public sealed class ParticleSystem : Component
    {
        // The module data lives on the system; the module structs write through to it.
        public ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public float m_startSizeMultiplier = 1f;
        public MinMaxCurve m_startSize = new MinMaxCurve(1f);
        public MinMaxGradient m_startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        public float m_duration = 1f;
        public MinMaxCurve m_startLifetime = new MinMaxCurve(1f);
        public bool m_loop;
        public ParticleSystemStopAction m_stopAction;
        public ParticleSystemSimulationSpace m_simulationSpace;
        public float m_rateOverTimeMultiplier = 10f;
        public float m_rateOverDistanceMultiplier;
        [NonSerialized] public bool m_playing = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_scalingMode; set => m_ps.m_scalingMode = value; }
            public float startSizeMultiplier { get => m_ps.m_startSizeMultiplier; set => m_ps.m_startSizeMultiplier = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public ParticleSystemStopAction stopAction { get => m_ps.m_stopAction; set => m_ps.m_stopAction = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTimeMultiplier; set => m_ps.m_rateOverTimeMultiplier = value; }
            public float rateOverDistanceMultiplier { get => m_ps.m_rateOverDistanceMultiplier; set => m_ps.m_rateOverDistanceMultiplier = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class Texture : Object
    {
        public int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public sealed class Texture2D : Texture
    {
        public Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// The format and mip flag are ignored, and pixels are stored as full colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color[width * height];
        }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// A short array fills only the first pixels, where Unity throws when it holds fewer than
        /// width × height colours.
        /// </summary>
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        /// <summary>
        /// The body is empty because the pixel array is the only copy, while Unity uploads the
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies pixels of the active render texture at (source) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture nothing is read, and pixels outside either texture are
            // skipped silently. Unity reads from the screen in that case and reports reads out of
            // bounds.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Depth and format are ignored and each call makes a new texture, while ReleaseTemporary
        /// does nothing. Unity pools these textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { m_width = width, m_height = height, m_pixels = new Color[width * height] };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture (nearest-pixel when the sizes differ).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Only Texture2D sources are copied, so a blit from a render texture leaves the
            // destination unchanged.
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = src.m_pixels[(y * src.height / dest.height) * src.width + x * src.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, textureRect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public sealed class Animator : Behaviour
    {
        public float speed = 1f;
        [NonSerialized] public readonly List<string> m_triggers = new List<string>();
        /// <summary>Raised with each trigger set, so the character that owns the animator can play it.</summary>
        [NonSerialized] public Action<string> m_onTrigger;
        public void SetTrigger(string name) { m_triggers.Add(name); m_onTrigger?.Invoke(name); }
    }

    public sealed class AssetBundle : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                // This assumes a Y-axis capsule and ignores both rotation and Unity's clamping of
                // height to at least twice the radius. For example, radius 0.5 and height 0.5 give
                // a box 0.5 tall here but 1 tall in Unity.
                return new Bounds(transform.position + Vector3.Scale(center, s), new Vector3(radius * 2f * s.x, height * s.y, radius * 2f * s.z));
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Velocities are only stored, so nothing moves the body by them as Unity's physics step
        /// would.
        /// </summary>
        private Vector3 m_velocity, m_angularVelocity;
        public bool isKinematic;
        public float mass = 1f;

        public Vector3 velocity
        {
            get => m_velocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_velocity = value;
        }

        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_angularVelocity = value;
        }

        /// <summary>
        /// The transform moves at once, where Unity applies the move in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public struct LayerMask
    {
        private static readonly List<string> s_layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_net", "character_ghost", "hitbox", "character_noenv", "static_solid", "Default_small", "vehicle" };
        public static int NameToLayer(string layerName) => s_layers.IndexOf(layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    /// <summary>The world is a ground height; a ray hits it where it first goes below it.</summary>
    public static class Physics
    {
        /// <summary>Ground height at (x, z); the game's ZoneSystem reports the same height.</summary>
        public static Func<float, float, float> GroundHeight = (x, z) => 0f;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-6f) return false;
            const float step = 0.25f;
            // The layer mask is ignored and only the ground is tested, sampled every 0.25 units,
            // where Unity intersects colliders exactly. A ray from (0, 10, 0) straight down over
            // ground 0 hits at d = 10. A hit can lie up to 0.25 past the true crossing, and a ray
            // that starts under the ground hits at its origin.
            for (float d = 0f; d <= maxDistance; d += step)
            {
                var p = origin + dir * d;
                float h = GroundHeight(p.x, p.z);
                if (p.y <= h)
                {
                    hitInfo.point = new Vector3(p.x, h, p.z);
                    return true;
                }
            }
            return false;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue) => s_strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => s_strings[key] = value;
    }
}
