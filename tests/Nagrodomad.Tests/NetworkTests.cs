using System;
using System.Linq;
using Nagrodomad;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class NetworkTests
{
    static T Read<T>(FastBufferReader reader)
    {
        reader.ReadValueSafe(out string json);
        return JsonConvert.DeserializeObject<T>(json, NagroPlugin.JsonSettings);
    }

    [Fact]
    public void AClientsRequestsReachTheHostWhoseStateFollowsInOneMessageOrInFragments()
    {
        HostWorld.Start("network");
        var mate = HostWorld.Join();
        var client = Object.FindObjectsOfType<NetworkManager>().Single(manager => !manager.IsServer).CustomMessagingManager;
        var plugin = NagroPlugin.Instance;
        Snapshot state = null;
        int fragments = 0;
        var assembly = new SnapshotAssembly();
        client.RegisterNamedMessageHandler("galtavo.nagrodomad/1/state", (_, reader) => state = Read<Snapshot>(reader));
        client.RegisterNamedMessageHandler("galtavo.nagrodomad/1/state-fragment", (_, reader) =>
        {
            fragments++;
            if (assembly.Add(Read<SnapshotFragment>(reader), state?.Revision ?? 0) is { } json) state = JsonConvert.DeserializeObject<Snapshot>(json, NagroPlugin.JsonSettings);
        });
        void Send(Request request)
        {
            var json = JsonConvert.SerializeObject(request, NagroPlugin.JsonSettings);
            using var writer = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp);
            writer.WriteValueSafe(json);
            client.SendNamedMessage("galtavo.nagrodomad/1/request", 0, writer);
        }
        Send(new Request { Op = "hello", Identity = Guid.NewGuid().ToString("N") });
        Assert.Equal(plugin.campaign.Id, state.Campaign);
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        Assert.Single(state.Gear);
        var token = SaleTests.Tokens().Single().Prop;
        mate.currentlyHeldObjectServer = mate.ItemSlots[0] = token;
        mate.transform.position = plugin.world.InteractionPoint;
        Send(new Request { Op = "hold" });
        HostWorld.Run(.7f);
        Send(new Request { Op = "insert", Object = token.NetworkObjectId });
        Assert.True(state.Draw.AwaitingLever);
        Send(new Request { Op = "lever-hold" });
        HostWorld.Run(.5f);
        Send(new Request { Op = "pull" });
        Assert.False(state.Draw.AwaitingLever);
        for (int i = 0; i < 600; i++) Object.Instantiate(LethalLib.Modules.Items.Registered[2].spawnPrefab).GetComponent<GrabbableObject>().NetworkObject.Spawn();
        HostWorld.Run(12);
        Assert.True(fragments > 1);
        Assert.True(state.Gear.Count >= 600);
        Assert.Equal(plugin.snapshot.Gear.Count, state.Gear.Count);
    }
}
