// Stand-ins for small outside namespaces that the mod names: Unity.Collections'
// allocators, Unity's UI image and Unity's events. Only what the mod and the game's stand-in call.
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
namespace UnityEngine.UI { public class Image : Behaviour { public Color color = Color.white; } }
namespace UnityEngine.Events
{
    public delegate void UnityAction<T>(T arg);
    public class UnityEvent<T>
    {
        event UnityAction<T> listeners;
        public void AddListener(UnityAction<T> call) => listeners += call;
        public void Invoke(T arg) => listeners?.Invoke(arg);
    }
}
