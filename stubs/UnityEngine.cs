// Stand-in for the Unity engine (UnityEngine and its sub-namespaces): plain objects and math,
// only the members that the mod calls, enough for the mod's code to run outside the game.
namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        /// <summary>Set once the object is destroyed; a destroyed object tests false, as in Unity.</summary>
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    }
}
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : UnityEngine.Object { }
}
