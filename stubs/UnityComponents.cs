// Stand-in for Unity's components: colliders with axis-aligned box ray casts, rigid bodies,
// meshes, materials, textures, text, lights, particles, animators, audio and cameras. Nothing is
// drawn or heard; each keeps the values the mod sets so that the mod's code runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        public Vector3 Position; public Quaternion Rotation; public Vector3 Scale;
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 p, Quaternion r, Vector3 s) => new() { Position = p, Rotation = r, Scale = s };
    }

    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default" };
        /// <summary>Gives each new layer name the next bit.</summary>
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        public static int NameToLayer(string n) { if (!names.Contains(n)) names.Add(n); return names.IndexOf(n); }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal virtual bool Hit(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) { distance = 0; normal = Vector3.zero; return false; }
        internal virtual bool Contains(Vector3 p, float margin) => false;
    }

    /// <summary>A box in the collider's space; ray casts test it as oriented by its transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Hit(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformPoint(origin + dir) - center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0; float sign = 1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, h = (i == 0 ? size.x : i == 1 ? size.y : size.z) / 2;
                if (Mathf.Abs(di) < 1e-8f) { if (oi < -h || oi > h) return false; continue; }
                float a = (-h - oi) / di, b = (h - oi) / di;
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; sign = di > 0 ? -1 : 1; }
                far = Mathf.Min(far, b);
                if (near > far) return false;
            }
            if (far < 0) return false;
            distance = Mathf.Max(0, near);
            normal = transform.rotation * (axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign));
            return true;
        }
        internal override bool Contains(Vector3 p, float margin)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, s = transform.lossyScale;
            return Mathf.Abs(l.x) <= size.x / 2 + margin / Mathf.Max(1e-4f, s.x) && Mathf.Abs(l.y) <= size.y / 2 + margin / Mathf.Max(1e-4f, s.y) && Mathf.Abs(l.z) <= size.z / 2 + margin / Mathf.Max(1e-4f, s.z);
        }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, triggers))
                if (c.Hit(origin, dir, out float d, out Vector3 n) && d <= maxDistance) hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, mask, triggers).OrderBy(h => h.distance).ToArray();
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, mask, triggers);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(mask, triggers).Where(c => c.Contains(center, Mathf.Min(halfExtents.x, Mathf.Min(halfExtents.y, halfExtents.z)))).ToArray();
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float radius, int mask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(mask, triggers).Where(c => c.Contains(a, radius) || c.Contains(b, radius) || c.Contains((a + b) / 2, radius)).ToArray();
        public static void SyncTransforms() { }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public int subMeshCount = 1;
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Shader : Object
    {
        public static Shader Find(string name) => new() { name = name };
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Shader shader; public Color color = Color.white; public int renderQueue;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; color = source.color; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) { values[n] = c; if (n is "_Color" or "_BaseColor") color = c; }
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public void EnableKeyword(string k) => values[k] = true;
    }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial, material;
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value?.FirstOrDefault(); }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode; }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] p) => pixels = p;
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>Takes the image's size from a PNG header; other data is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]; height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }
    public class Font : Object { public Material material = new(Shader.Find("GUI/Text Shader")); }

    public class TextMesh : Component
    {
        public string text = ""; public float characterSize = 1; public int fontSize; public Color color = Color.white;
        public TextAnchor anchor; public TextAlignment alignment; public Font font;
    }

    public class Light : Behaviour { public LightType type; public float intensity = 1, range = 10; public Color color = Color.white; public LightShadows shadows; }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, aspect = 1;
        public RenderTexture targetTexture; public int cullingMask = -1;
        public Matrix4x4 projectionMatrix;
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; }
        public void ResetProjectionMatrix() { }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> values = new();
        public float speed = 1;
        public void SetTrigger(string n) => values[n] = true;
        public void SetBool(string n, bool b) => values[n] = b;
        public void SetFloat(string n, float f) => values[n] = f;
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    /// <summary>Plays nothing; records what was played, so a host can see the sounds.</summary>
    public class AudioSource : Behaviour
    {
        public static readonly List<(AudioSource source, AudioClip clip, float volume)> Played = new();
        public AudioClip clip; public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, spread;
        public bool loop, playOnAwake = true, mute;
        public AudioRolloffMode rolloffMode; public int priority = 128;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip; if (clip) Played.Add((this, clip, volume)); }
        public void PlayOneShot(AudioClip c, float scale = 1) { if (c) Played.Add((this, c, volume * scale)); }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount => isPlaying ? 1 : 0;
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        internal float rate, lifetime, speed, size, gravity; internal Color color = Color.white; internal ParticleSystemSimulationSpace space; internal bool looping = true, emitting = true; internal int maxParticles = 1000;
        internal ParticleSystemShapeType shapeType; internal float angle, radius;
        public void Play() => isPlaying = true;
        public void Stop(bool children = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        public void Emit(int count) => isPlaying = true;
        public void Clear() { }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float value) { constantMin = constantMax = value; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float value) => new(value);
        }
        public struct MinMaxGradient { public Color color; public MinMaxGradient(Color c) { color = c; } public static implicit operator MinMaxGradient(Color c) => new(c); }
        public struct MainModule
        {
            readonly ParticleSystem p; internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p.looping; set => p.looping = value; }
            public bool playOnAwake { get => false; set { } }
            public MinMaxCurve startLifetime { get => p.lifetime; set => p.lifetime = value.constantMax; }
            public MinMaxCurve startSpeed { get => p.speed; set => p.speed = value.constantMax; }
            public MinMaxCurve startSize { get => p.size; set => p.size = value.constantMax; }
            public MinMaxCurve gravityModifier { get => p.gravity; set => p.gravity = value.constantMax; }
            public MinMaxGradient startColor { get => p.color; set => p.color = value.color; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.space; set => p.space = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p; internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.emitting; set => p.emitting = value; }
            public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value.constantMax; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem p; internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => true; set { } }
            public ParticleSystemShapeType shapeType { get => p.shapeType; set => p.shapeType = value; }
            public float angle { get => p.angle; set => p.angle = value; }
            public float radius { get => p.radius; set => p.radius = value; }
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }
}
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isStopped, updateRotation = true;
        public Vector3 velocity;
        public float speed = 3.5f;
        public bool isOnNavMesh => true;
    }
}
