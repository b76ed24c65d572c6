// Stand-in for Unity's components: colliders with axis-aligned box ray casts, rigid bodies,
// meshes, materials, textures, text, lights, particles, animators, audio and cameras. Nothing is
// drawn or heard; each keeps the values the mod sets so that the mod's code runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A 4x4 matrix in column-vector convention, stored row by row.</summary>
    public struct Matrix4x4
    {
        float[] m;
        /// <summary>
        /// A default Matrix4x4, whose array is null, acts as the identity here, unlike Unity, where
        /// a default matrix is all zeros.
        /// </summary>
        float this[int r, int c] { get => m == null ? (r == c ? 1 : 0) : m[r * 4 + c]; set { m ??= identity.m; m[r * 4 + c] = value; } }
        public static Matrix4x4 identity => new() { m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };
        public static Matrix4x4 TRS(Vector3 p, Quaternion r, Vector3 s)
        {
            Vector3 x = r * Vector3.right * s.x, y = r * Vector3.up * s.y, z = r * Vector3.forward * s.z;
            return new() { m = new[] { x.x, y.x, z.x, p.x, x.y, y.y, z.y, p.y, x.z, y.z, z.z, p.z, 0, 0, 0, 1f } };
        }
        public static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1 / Mathf.Tan(fov * Mathf.Deg2Rad / 2);
            return new() { m = new[] { f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), 2 * far * near / (near - far), 0, 0, -1, 0 } };
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4 { m = new float[16] };
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r.m[i * 4 + j] += a[i, k] * b[k, j];
            return r;
        }
        public static Vector4 operator *(Matrix4x4 a, Vector4 v) => new(
            a[0, 0] * v.x + a[0, 1] * v.y + a[0, 2] * v.z + a[0, 3] * v.w, a[1, 0] * v.x + a[1, 1] * v.y + a[1, 2] * v.z + a[1, 3] * v.w,
            a[2, 0] * v.x + a[2, 1] * v.y + a[2, 2] * v.z + a[2, 3] * v.w, a[3, 0] * v.x + a[3, 1] * v.y + a[3, 2] * v.z + a[3, 3] * v.w);
        public Vector3 MultiplyPoint(Vector3 p) { var v = this * new Vector4(p.x, p.y, p.z, 1); return v.w == 0 ? new(v.x, v.y, v.z) : new(v.x / v.w, v.y / v.w, v.z / v.w); }
        public Vector3 MultiplyPoint3x4(Vector3 p) { var v = this * new Vector4(p.x, p.y, p.z, 1); return new(v.x, v.y, v.z); }
        public Vector3 MultiplyVector(Vector3 p) { var v = this * new Vector4(p.x, p.y, p.z, 0); return new(v.x, v.y, v.z); }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * .5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        void SetMinMax(Vector3 lo, Vector3 hi) { size = hi - lo; center = lo + size * .5f; }
        /// <summary>The world box around a local box's eight corners.</summary>
        internal static Bounds Around(Transform t, Vector3 c, Vector3 s)
        {
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(c + new Vector3(s.x * ((i & 1) - .5f), s.y * ((i >> 1 & 1) - .5f), s.z * ((i >> 2 & 1) - .5f))));
            return b;
        }
    }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public class Sprite : Object
    {
        public Texture2D texture; public Rect rect;
        /// <summary>
        /// The pivot is ignored here, unlike Unity, where it sets the sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }
    public class AnimationCurve
    {
        public float t0, v0, t1, v1;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new() { t0 = timeStart, v0 = valueStart, t1 = timeEnd, v1 = valueEnd };
    }
    /// <summary>
    /// isGrounded is a settable field that starts true here, unlike Unity, where it is read-only
    /// and follows the last Move.
    /// </summary>
    public class CharacterController : Collider { public bool isGrounded = true; public float radius = .4f, height = 2.5f; public Vector3 center = new(0, 1.25f, 0), velocity; }
    public class AudioLowPassFilter : Behaviour { }

    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default" };
        /// <summary>Gives each new layer name the next bit.</summary>
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        /// <summary>
        /// An unknown name gets the next free index here, unlike Unity, where NameToLayer gives -1
        /// and GetMask skips the name.
        /// </summary>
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
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// Only BoxCollider overrides these, so other colliders, CharacterController among them,
        /// are never hit by ray casts or overlap tests here, unlike Unity.
        /// </summary>
        internal virtual bool Hit(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) { distance = 0; normal = Vector3.zero; return false; }
        internal virtual bool Contains(Vector3 p, float margin) => false;
    }

    /// <summary>A box in the collider's space; ray casts test it as oriented by its transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Bounds.Around(transform, center, size);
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
            // A ray that starts inside the box hits it at distance 0 here, unlike Unity, where ray
            // casts skip a collider containing their origin.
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
        /// <summary>
        /// Normals are kept here, unlike Unity, where Clear drops all vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>Joins the meshes' vertices and triangles, each moved by its matrix.</summary>
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            // Sub-mesh indices, normals and UVs are ignored here, unlike Unity, which merges them
            // too.
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (var part in parts)
            {
                t.AddRange(part.mesh.triangles.Select(i => i + v.Count));
                v.AddRange(part.mesh.vertices.Select(p => useMatrices ? part.transform.MultiplyPoint3x4(p) : p));
            }
            vertices = v.ToArray(); triangles = t.ToArray();
        }
    }
    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }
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
        /// <summary>
        /// Gives true for any name here, unlike Unity, which checks the shader.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) { values[n] = c; if (n is "_Color" or "_BaseColor") color = c; }
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var t) ? t as Texture : null;
        public void SetTextureOffset(string n, Vector2 offset) => values[n + "_ST"] = offset;
        public void EnableKeyword(string k) => values[k] = true;
    }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// material is a field of its own here, unlike Unity, where reading it makes a per-renderer
        /// copy of sharedMaterial.
        /// </summary>
        public Material sharedMaterial, material;
        /// <summary>
        /// Only one material is held here, unlike Unity, where a renderer has one per sub-mesh.
        /// </summary>
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value?.FirstOrDefault(); }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        /// <summary>The world box of the mesh's vertices.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertices.Length == 0) return new(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mesh.vertices[0]), Vector3.zero);
                foreach (var v in mesh.vertices) b.Encapsulate(transform.TransformPoint(v));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode, wrapModeU, wrapModeV; }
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
            // JPG and other formats are refused and pixels stay blank here, unlike Unity, which
            // decodes PNG and JPG into the texture.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]; height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }
    public class RenderTexture : Texture
    {
        public int antiAliasing = 1; public bool useMipMap;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }
    public class Font : Object
    {
        public Material material = new(Shader.Find("GUI/Text Shader"));
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = ""; public float characterSize = 1; public int fontSize; public Color color = Color.white;
        public TextAnchor anchor; public TextAlignment alignment; public Font font; public float lineSpacing = 1;
    }

    public class Light : Behaviour { public LightType type; public float intensity = 1, range = 10; public Color color = Color.white; public LightShadows shadows; }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera qualifies here, unlike Unity, which takes one tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, aspect = 1, depth, orthographicSize = 5;
        public bool orthographic, allowDynamicResolution;
        public RenderTexture targetTexture; public int cullingMask = -1;
        /// <summary>
        /// Until set or reset this acts as the identity here, unlike Unity, where it follows
        /// fieldOfView, aspect and the clip planes.
        /// </summary>
        public Matrix4x4 projectionMatrix;
        /// <summary>World to view space, which looks down negative z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; }
        public void ResetProjectionMatrix() => projectionMatrix = Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>Nothing is drawn, so the oblique plane changes nothing.</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) => projectionMatrix;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane) * new Vector4(view.x, view.y, view.z, 1);
            return new(clip.x / clip.w * .5f + .5f, clip.y / clip.w * .5f + .5f, -view.z);
        }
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
        public void UnPause() => isPlaying = clip;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Gives 1 while playing and 0 otherwise here, unlike Unity, which counts live particles.
        /// </summary>
        public int particleCount => isPlaying ? 1 : 0;
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public bool useAutoRandomSeed = true; public uint randomSeed;
        internal float rate, lifetime, speed, size, gravity; internal Color color = Color.white; internal ParticleSystemSimulationSpace space; internal bool looping = true, emitting = true; internal int maxParticles = 1000;
        internal ParticleSystemShapeType shapeType; internal float angle, radius; internal bool sizing; internal MinMaxCurve growth;
        public void Play() => isPlaying = true;
        public void Stop(bool children = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        public void Emit(int count) => isPlaying = true;
        public void Clear() { }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float value) { constantMin = constantMax = value; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float value) => new(value);
        }
        public struct MinMaxGradient { public Color color; public MinMaxGradient(Color c) { color = c; } public static implicit operator MinMaxGradient(Color c) => new(c); }
        public struct MainModule
        {
            readonly ParticleSystem p; internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p.looping; set => p.looping = value; }
            /// <summary>
            /// Always false, and a set is ignored here, unlike Unity, which stores it.
            /// </summary>
            public bool playOnAwake { get => false; set { } }
            /// <summary>
            /// These setters keep only constantMax here, unlike Unity, which keeps the whole range
            /// or curve.
            /// </summary>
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
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p; internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.sizing; set => p.sizing = value; }
            public MinMaxCurve size { get => p.growth; set => p.growth = value; }
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        /// <summary>
        /// Never raised here, as nothing renders, unlike Unity, which raises it after each camera
        /// draws.
        /// </summary>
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
        /// <summary>
        /// Always true, and the agent never moves here, unlike Unity, where it moves along the
        /// NavMesh.
        /// </summary>
        public bool isOnNavMesh => true;
    }
}
