/*
 * Starts the default world and checks that the mod came up: its config file holds eight settings,
 * the plugin instance exists, six items with the Nagrodomad name prefix are registered, and the
 * world is alive.
 */
using System.IO;
using System.Linq;
using BepInEx;
using LethalLib.Modules;
using Nagrodomad;
using Xunit;

// The host example's world is one per process, as the game's is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void LoaderBindsSettingsAndGameStartBringsUpTheRuntimeAndItsItems()
    {
        HostWorld.Start();
        var config = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "galtavo.nagrodomad.cfg"));
        Assert.Equal(8, config.Count(line => line.Contains(" = ")));
        Assert.True(NagroPlugin.Instance);
        Assert.Equal(6, Items.Registered.Count(item => item.name.StartsWith("Nagrodomad")));
        Assert.True(NagroPlugin.Instance.world is { Alive: true });
    }
}
