// Stand-ins for small outside namespaces that the mod names: TextMeshPro (TMPro) and
// Unity.Collections' allocators. Only what the mod calls.
namespace TMPro { public class TextMeshPro : UnityEngine.Component { } }
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
