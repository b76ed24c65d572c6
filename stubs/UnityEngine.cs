// Stand-in for the Unity engine (UnityEngine and its sub-namespaces): plain objects and math,
// only the members that the mod calls, enough for the mod's code to run outside the game.
namespace UnityEngine
{
    public class Object { public string name = ""; }
}
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : UnityEngine.Object { }
}
