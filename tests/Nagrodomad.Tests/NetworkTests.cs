/*
 * Runs a host and a client side by side in one process: ClientGame loads a second copy of the host
 * example, the mod, the stubs and these tests, and the test drives it by calling InClient's static
 * methods by name through reflection. Values cross between the two copies only as core types such
 * as strings, bools and float arrays, so the client's snapshot comes back as JSON and is read as
 * the host's Snapshot type. The test checks that the client's state follows the host's through a
 * sale and a draw, ignores an older snapshot sent to it, and keeps up once the snapshot grows
 * large.
 */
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
    /// A client's game in this process, as on another machine: the host example, the mod, the
    /// stand-ins and these tests loaded again in their own load context, with statics of their own.
    /// </summary>
    sealed class ClientGame : AssemblyLoadContext
    {
        readonly Type steps;
        /// <summary>
        /// The tests assembly is loaded again inside this context and InClient is found there by
        /// full name, so its static methods run against this context's statics, not the host's.
        /// </summary>
        internal ClientGame() => steps = LoadFromAssemblyName(new AssemblyName("Nagrodomad.Tests")).GetType(typeof(InClient).FullName);
        /// <summary>
        /// Only these four assemblies get fresh copies from the test output folder; returning null
        /// hands every other name back to the default context.
        /// </summary>
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Host" or "Nagrodomad" or "Stubs" or "Nagrodomad.Tests" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        /// <summary>
        /// Static methods, so there is no target; an exception thrown inside reaches the caller
        /// wrapped in TargetInvocationException.
        /// </summary>
        internal object Call(string step, params object[] arguments) => steps.GetMethod(step).Invoke(null, arguments);
        /// <summary>The client's snapshot, read back as the host's type.</summary>
        internal Snapshot State => JsonConvert.DeserializeObject<Snapshot>((string)Call(nameof(InClient.State)));
    }

    /// <summary>
    /// Steps taken in the client's game, on its own engine, netcode and mod runtime.
    /// </summary>
    public static class InClient
    {
        public static void Start() => HostWorld.Start("client", client: true);
        public static void Run(float seconds) => HostWorld.Run(seconds);
        public static bool Spawned(ulong id) => NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(id);
        /// <summary>
        /// Sent as text because the client's Snapshot is a different type from the host's.
        /// </summary>
        public static string State() => JsonConvert.SerializeObject(NagroPlugin.Instance.snapshot);
        public static float[] MachinePoint()
        {
            var at = NagroPlugin.Instance.world.Root.transform.position;
            // A float array is a core type shared by both contexts, so it compares directly with
            // the host's point.
            return [at.x, at.y, at.z];
        }

        /// <summary>
        /// The client's employee holds its copy of the host's object.
        /// </summary>
        public static void Hold(ulong id) => DrawTests.Hold(NetworkManager.Singleton.SpawnManager.SpawnedObjects[id].GetComponent<GrabbableObject>());

        /// <summary>
        /// At the machine, presses its trigger (0 the slot, 1 the lever), or completes the hold on it.
        /// </summary>
        public static void Press(int trigger, bool complete)
        {
            var pressed = DrawTests.AtMachine()[trigger];
            if (complete) pressed.Interact(HostWorld.Player.transform);
            else pressed.InteractEarly(HostWorld.Player);
        }
    }

    [Fact]
    public void AClientPlaysTheMachineInItsOwnGameAndItsStateFollowsTheHostsInFragmentsWhenLargeButNeverGoesBack()
    {
        HostWorld.Start("network");
        var host = NagroPlugin.Instance;
        var client = new ClientGame();
        client.Call(nameof(InClient.Start));
        // The highest connected id is the client that just started; mate is the host's copy of its
        // player.
        var mate = HostWorld.Crewmate(HostWorld.Network.ConnectedClientsIds.Max());
        // Both worlds advance by the same time so host and client stay in step.
        void Run(float seconds) { HostWorld.Run(seconds); client.Call(nameof(InClient.Run), seconds); }
        Run(.2f);
        Assert.Equal(host.campaign.Id, client.State.Campaign);
        var point = host.world.Root.transform.position;
        Assert.Equal([point.x, point.y, point.z], (float[])client.Call(nameof(InClient.MachinePoint)));
        // Serialized before the sale, so its revision is older than any the client receives
        // afterwards.
        var stale = JsonConvert.SerializeObject(host.snapshot, NagroPlugin.JsonSettings);
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        var minted = SaleTests.Tokens().Single();
        var token = minted.Prop;
        Assert.Equal(token.NetworkObjectId, client.State.Gear.Single().Object);
        // On the host, the client's player holds the token and stands at the machine, matching
        // what the client does next.
        mate.currentlyHeldObjectServer = mate.ItemSlots[0] = token;
        mate.transform.position = host.world.InteractionPoint;
        client.Call(nameof(InClient.Hold), token.NetworkObjectId);
        // The slot is held 0.7 s and the lever 0.5 s; after the slot the client's state awaits the
        // lever, after the lever it no longer does.
        foreach (var (trigger, seconds) in new[] { (0, .7f), (1, .5f) })
        {
            client.Call(nameof(InClient.Press), trigger, false);
            Run(seconds);
            client.Call(nameof(InClient.Press), trigger, true);
            Run(.2f);
            Assert.Equal(trigger == 0, client.State.Draw.AwaitingLever);
        }
        long revision = client.State.Revision;
        // Netcode writes a string as two bytes per character plus a length prefix; the extra 16
        // bytes leave room for the prefix.
        using (var writer = new FastBufferWriter(stale.Length * 2 + 16, Allocator.Temp))
        {
            writer.WriteValueSafe(stale);
            // The old snapshot is pushed straight to the client on the state message; the
            // unchanged revision shows the client did not go back.
            HostWorld.Network.CustomMessagingManager.SendNamedMessage("galtavo.nagrodomad/1/state", mate.actualClientId, writer);
        }
        Assert.Equal(revision, client.State.Revision);
        // Spawns 600 copies of a registered mod item, which grows the host's serialized snapshot
        // past 60000 characters, as checked below, so it must travel in fragments.
        for (int i = 0; i < 600; i++) Object.Instantiate(LethalLib.Modules.Items.Registered[2].spawnPrefab).GetComponent<GrabbableObject>().NetworkObject.Spawn();
        Run(12);
        // After twelve seconds the client's receipt names the drawn token's serial, the token is
        // gone from its spawned objects, and its gear list is as long as the host's.
        Assert.Equal(minted.Serial, client.State.Receipt.Token);
        Assert.False((bool)client.Call(nameof(InClient.Spawned), token.NetworkObjectId));
        Assert.True(JsonConvert.SerializeObject(host.snapshot, NagroPlugin.JsonSettings).Length > 60000);
        Assert.Equal(host.snapshot.Gear.Count, client.State.Gear.Count);
    }
}
