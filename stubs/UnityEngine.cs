// Stand-in for the Unity engine (UnityEngine and its sub-namespaces): a plain scene graph with
// components, a frame loop (Engine.Frame) that calls Awake/Start/Update/LateUpdate/OnDestroy and
// runs coroutines, box-collider ray casts, and inert rendering and audio objects. Only the members
// that the mod calls, enough for the mod's code to run outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum TextAlignment { Left, Center }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public readonly Type type; public RequireComponent(Type type) { this.type = type; } }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        /// <summary>Set once the object is destroyed; a destroyed object tests false, as in Unity.</summary>
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override string ToString() => name;
        internal Object Clone() { var copy = (Object)MemberwiseClone(); copy.name = name + "(Clone)"; return copy; }

        /// <summary>
        /// The delay is ignored and the object goes at once here, unlike Unity, which destroys it
        /// after the current update loop or after the delay.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f) => Engine.Destroy(o);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o);
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.kept = true; else if (o is Component c) c.gameObject.kept = true; }
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Copy(original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); }
            return copy;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only components are searched here, so no GameObject is ever found, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, loaded assets (Engine.Assets) included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.Assets.OfType<T>().Concat(Engine.Objects.SelectMany(g => g.components).OfType<T>()).Where(o => o).ToArray();
    }

    /// <summary>
    /// Awake and OnEnable are not called here, unlike Unity.
    /// </summary>
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        internal bool kept;
        public int layer;
        public string tag = "Untagged";
        public Scene scene;
        public readonly Transform transform;
        public GameObject gameObject => this;
        public GameObject(string name = "GameObject") { this.name = name; scene = SceneManager.GetActiveScene(); Engine.Objects.Add(this); transform = AddComponent<Transform>(); }
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// OnEnable runs only on a behaviour's first wake and OnDisable never runs here, unlike
        /// Unity, where each change of activity calls them.
        /// </summary>
        public void SetActive(bool value) { active = value; if (value) foreach (var b in GetComponentsInChildren<MonoBehaviour>()) Engine.Wake(b); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(c => r.type.IsInstanceOfType(c))) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; c.name = name; components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh has no vertices and every primitive gets a BoxCollider here, unlike Unity,
            // which builds the shape's mesh and a matching collider.
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// tag is a field of its own here, not the GameObject's tag as in Unity.
        /// </summary>
        public string tag = "Untagged";
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>
    /// Setting enabled calls neither OnEnable nor OnDisable here, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy; }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<IEnumerator> routines = new();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Coroutine StartCoroutine(IEnumerator routine) { routines.Add(routine); Engine.Step(this, routine); return new Coroutine(routine); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StopCoroutine(IEnumerator routine) => routines.Remove(routine);
    }

    public sealed class Coroutine { internal readonly IEnumerator Routine; internal Coroutine(IEnumerator r) { Routine = r; } }
    public class YieldInstruction { }
    public sealed class WaitForSecondsRealtime : YieldInstruction { public float waitTime; public WaitForSecondsRealtime(float time) { waitTime = time; } }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }

    public sealed class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p; p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        Vector3 Scale(Vector3 v, Vector3 s) => new(v.x * s.x, v.y * s.y, v.z * s.z);
        public Vector3 lossyScale => parentTransform == null ? localScale : Scale(parentTransform.lossyScale, localScale);
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Scale(p, lossyScale);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get { Vector3 s = lossyScale; return Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1 / s.x, 1 / s.y, 1 / s.z)) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * Matrix4x4.TRS(-position, Quaternion.identity, Vector3.one); }
        }
        public bool IsChildOf(Transform p) => this == p || (parentTransform != null && parentTransform.IsChildOf(p));
        /// <summary>
        /// Only direct children are matched by name, with no slash-separated path as Unity allows.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return new T[0];
            return gameObject.components.Where(c => c).OfType<T>().Concat(children.ToList().SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        internal T GetComponentInParent<T>() => gameObject.GetComponent<T>() is T t && t is not null ? t : parentTransform != null ? parentTransform.GetComponentInParent<T>() : default;
    }

    /// <summary>Drives the stand-in: frames, time, object lifetime and coroutines.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        /// <summary>Loaded assets that are not in a scene (item definitions and the like).</summary>
        public static readonly List<Object> Assets = new();
        static readonly List<(MonoBehaviour owner, IEnumerator routine, double due)> waiting = new();

        internal static void Wake(MonoBehaviour b)
        {
            if (b.awoken || !b.gameObject.activeInHierarchy) return;
            // OnEnable is called even when enabled is false here, unlike Unity, where only Awake
            // runs for a disabled behaviour.
            b.awoken = true; Call(b, "Awake"); Call(b, "OnEnable");
        }
        /// <summary>Calls a message method; as in Unity, an exception is logged and the frame goes on.</summary>
        static void Call(object target, string method)
        {
            // A Start that returns IEnumerator only builds the iterator here and never runs it,
            // unlike Unity, which starts it as a coroutine.
            try { target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is Transform t) o = t.gameObject;
            if (o is GameObject g)
            {
                if (g.destroyed) return;
                g.destroyed = true;
                foreach (Transform child in g.transform) Destroy(child.gameObject);
                foreach (var c in g.components.ToList()) Destroy(c);
                g.transform.parent?.children.Remove(g.transform);
                Objects.Remove(g);
            }
            else if (o is MonoBehaviour b && b.awoken) { b.routines.Clear(); Call(b, "OnDestroy"); }
            o.destroyed = true;
        }

        internal static Object Copy(Object original)
        {
            if (original is not GameObject g) return original is Component c ? ((GameObject)Copy(c.gameObject)).components[c.gameObject.components.IndexOf(c)] : original.Clone();
            var copy = new GameObject(g.name + "(Clone)") { layer = g.layer };
            copy.transform.localPosition = g.transform.localPosition; copy.transform.localRotation = g.transform.localRotation; copy.transform.localScale = g.transform.localScale;
            foreach (var c in g.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // Fields are copied as they stand, so references to the original's own objects are
                // not redirected to the copies, unlike Unity's Instantiate.
                foreach (var f in AllFields(c.GetType())) f.SetValue(clone, f.GetValue(c));
                clone.gameObject = copy; copy.components.Add(clone);
                if (clone is MonoBehaviour m) { m.awoken = m.started = false; }
            }
            foreach (Transform child in g.transform) ((GameObject)Copy(child.gameObject)).transform.SetParent(copy.transform, false);
            foreach (var m in copy.components.OfType<MonoBehaviour>().ToList()) Wake(m);
            return copy;
        }
        static IEnumerable<System.Reflection.FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }

        /// <summary>Runs a coroutine to its next yield and queues it for its wait.</summary>
        internal static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner || !owner.routines.Contains(routine)) return;
            if (!routine.MoveNext()) { owner.routines.Remove(routine); return; }
            // WaitForSecondsRealtime, a nested coroutine and any other yield but WaitForSeconds
            // resume the next frame here, unlike Unity, which waits for them.
            double wait = routine.Current is WaitForSeconds w ? w.m_Seconds : 0;
            waiting.Add((owner, routine, Time.timeAsDouble + wait));
        }

        /// <summary>One frame: advances time, starts, updates and late-updates every active behaviour, then resumes due coroutines.</summary>
        public static void Frame(float delta = 1f / 60f)
        {
            Time.unscaledDeltaTime = delta; Time.deltaTime = delta * Time.timeScale;
            Time.unscaledTimeAsDouble += delta; Time.timeAsDouble += Time.deltaTime;
            // No FixedUpdate or physics step runs in a frame here, unlike Unity.
            var live = Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live) if (b && b.enabled && !b.started) { Wake(b); b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b && b.enabled) Call(b, "Update");
            foreach (var b in live) if (b && b.enabled) Call(b, "LateUpdate");
            var due = waiting.Where(x => x.due <= Time.timeAsDouble).ToList();
            foreach (var x in due) { waiting.Remove(x); Step(x.owner, x.routine); }
        }

        /// <summary>Takes an object out of the scenes and keeps it as a loaded asset, as a prefab is.</summary>
        internal static void MakeAsset(GameObject g)
        {
            Objects.RemoveAll(o => o.transform.IsChildOf(g.transform));
            Assets.Add(g);
        }

        /// <summary>Ends a game session: unloads every scene and destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void Reset()
        {
            SceneManager.Reset();
            foreach (var g in Objects.ToList()) if (g.transform.parent == null && !g.kept) Destroy(g);
            Objects.RemoveAll(g => g.destroyed);
            waiting.RemoveAll(x => !x.owner);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>Raises quitting, as the game does when it closes.</summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static readonly List<string> Errors = new();
        public static void LogError(object message) { Errors.Add(message?.ToString()); Console.WriteLine("[Error] " + message); }
    }
}
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
        public bool IsValid() => name != null;
        public GameObject[] GetRootGameObjects() { var self = this; return Engine.Objects.Where(g => g && g.scene == self && g.transform.parent == null).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }
    public static class SceneManager
    {
        static readonly List<Scene> loaded = new();
        static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneByName(string name) => loaded.FirstOrDefault(s => s.name == name);
        /// <summary>Loads an empty scene of that name (scenes' contents are the host's to build) and makes it active.</summary>
        public static Scene LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The scene loads at once and empty here, unlike Unity, where LoadScene finishes in
            // the next frame.
            if (mode == LoadSceneMode.Single) foreach (var s in loaded.ToList()) UnloadScene(s.name);
            var scene = new Scene { name = name, isLoaded = true };
            loaded.Add(scene); active = scene;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
        public static void UnloadScene(string name)
        {
            var scene = GetSceneByName(name);
            if (!scene.IsValid()) return;
            foreach (var g in Engine.Objects.Where(g => g.scene == scene && g.transform.parent == null).ToList()) Object.Destroy(g);
            loaded.Remove(scene);
            if (active == scene) active = loaded.LastOrDefault();
            sceneUnloaded?.Invoke(scene);
        }
        internal static void Reset() { foreach (var s in loaded.ToList()) UnloadScene(s.name); active = default; }
    }
}
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : Behaviour
    {
        public Func<Camera, Matrix4x4> nonObliqueProjectionGetter;
        public Transform volumeAnchorOverride;
        public bool hasPersistentHistory;
        public void CopyTo(HDAdditionalCameraData data) { data.nonObliqueProjectionGetter = nonObliqueProjectionGetter; data.volumeAnchorOverride = volumeAnchorOverride; data.hasPersistentHistory = hasPersistentHistory; }
    }
    /// <summary>Material setup for the renderer, which is not rebuilt: it records the surface type.</summary>
    public static class HDMaterial
    {
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1 : 0);
        public static void ValidateMaterial(Material material) { }
    }
}
