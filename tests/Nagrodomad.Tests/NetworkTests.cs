using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Nagrodomad;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

public class NetworkTests
{
    /// <summary>
    /// A client's game in this process, as on another machine: the host example, the mod and the
    /// stand-ins loaded again in their own load context, with statics of their own.
    /// </summary>
    sealed class ClientGame : AssemblyLoadContext
    {
        readonly Type world, plugin;
        internal ClientGame()
        {
            world = LoadFromAssemblyName(new AssemblyName("Host")).GetType("HostWorld");
            plugin = LoadFromAssemblyName(new AssemblyName("Nagrodomad")).GetType("Nagrodomad.NagroPlugin");
        }
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Host" or "Nagrodomad" or "Stubs" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        internal void Start() => world.GetMethod("Start").Invoke(null, ["client", false, true]);
        internal object Runtime => plugin.GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        /// <summary>The client's snapshot, read back as the host's type.</summary>
        internal Snapshot State => JsonConvert.DeserializeObject<Snapshot>(JsonConvert.SerializeObject(plugin.GetField("snapshot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Runtime)));
        internal void Send(string request) =>
            plugin.GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Runtime, [JsonConvert.DeserializeObject(request, plugin.Assembly.GetType("Nagrodomad.Request"))]);
    }

    [Fact]
    public void AClientsRequestsReachTheHostAndItsStateFollowsTheHostsInFragmentsWhenLargeButNeverGoesBack()
    {
        HostWorld.Start("network");
        var host = NagroPlugin.Instance;
        var client = new ClientGame();
        client.Start();
        var mate = HostWorld.Crewmate(HostWorld.Network.ConnectedClientsIds.Max());
        Assert.Equal(host.campaign.Id, client.State.Campaign);
        var stale = JsonConvert.SerializeObject(host.snapshot, NagroPlugin.JsonSettings);
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        var token = SaleTests.Tokens().Single().Prop;
        Assert.Equal(token.NetworkObjectId, client.State.Gear.Single().Object);
        mate.currentlyHeldObjectServer = mate.ItemSlots[0] = token;
        mate.transform.position = host.world.InteractionPoint;
        client.Send("{ Op: 'hold' }");
        HostWorld.Run(.7f);
        client.Send("{ Op: 'insert', Object: " + token.NetworkObjectId + " }");
        Assert.True(client.State.Draw.AwaitingLever);
        client.Send("{ Op: 'lever-hold' }");
        HostWorld.Run(.5f);
        client.Send("{ Op: 'pull' }");
        Assert.False(client.State.Draw.AwaitingLever);
        long revision = client.State.Revision;
        using (var writer = new FastBufferWriter(stale.Length * 2 + 16, Allocator.Temp))
        {
            writer.WriteValueSafe(stale);
            HostWorld.Network.CustomMessagingManager.SendNamedMessage("galtavo.nagrodomad/1/state", mate.actualClientId, writer);
        }
        Assert.Equal(revision, client.State.Revision);
        for (int i = 0; i < 600; i++) Object.Instantiate(LethalLib.Modules.Items.Registered[2].spawnPrefab).GetComponent<GrabbableObject>().NetworkObject.Spawn();
        HostWorld.Run(12);
        Assert.True(JsonConvert.SerializeObject(host.snapshot, NagroPlugin.JsonSettings).Length > 60000);
        Assert.Equal(host.snapshot.Gear.Count, client.State.Gear.Count);
    }
}
