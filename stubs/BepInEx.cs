// Stand-in for BepInEx, the plug-in loader: only the members that the mod calls.
using System.Collections.Generic;

namespace BepInEx
{
    /// <summary>What the loader knows of one loaded plug-in.</summary>
    public class PluginInfo { }
}
namespace BepInEx.Bootstrap
{
    /// <summary>The loader's table of loaded plug-ins, keyed by plug-in id.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
