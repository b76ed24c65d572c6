/*
 * Exercises the mod's gear kinds in the host example's world. HoldGear spawns an item from the
 * registered items into the local player's hand, ItemActivate uses it, and HostWorld.Run advances
 * the world before the asserts. Unity's bool conversion is false for a destroyed object, so
 * Assert.False on an item means it was used up. The vault packs scrap and unpacks it with its
 * value, and the kit revives a dead crewmate only when held to the end. The rift links two walls
 * and carries a walking player between them, and the core stops enemies and the day clock for
 * thirty real seconds.
 */
using System.Linq;
using LethalLib.Modules;
using Nagrodomad;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class GearTests
{
    /// <summary>
    /// Spawns an unserialed gear item of the kind from the mod's registered items and puts it in
    /// the local player's hand.
    /// </summary>
    internal static GrabbableObject HoldGear(GearKind kind)
    {
        // First throws when no registered prefab carries a NagroItem of this kind; the property
        // pattern skips prefabs without the component, so items that aren't gear never match.
        var item = Items.Registered.First(i => i.spawnPrefab.GetComponent<NagroItem>() is { } gear && gear.Kind == kind);
        var held = Object.Instantiate(item.spawnPrefab).GetComponent<GrabbableObject>();
        // Spawned on the network before it is handed over, so DrawTests.Hold gets a networked
        // object.
        held.NetworkObject.Spawn();
        DrawTests.Hold(held);
        return held;
    }

    [Fact]
    public void VaultPacksTheScrapInViewAndUnpacksItWithItsValue()
    {
        HostWorld.Start("vault");
        // A test-only scrap item whose prefab sits far below the floor at y -50, so only the
        // instantiated copy lies where the vault looks.
        var bolt = ScriptableObject.CreateInstance<Item>();
        bolt.name = "Bolt";
        bolt.isScrap = true;
        bolt.weight = 1.4f;
        bolt.spawnPrefab = new GameObject("Bolt");
        bolt.spawnPrefab.AddComponent<NetworkObject>();
        bolt.spawnPrefab.AddComponent<PhysicsProp>().itemProperties = bolt;
        bolt.spawnPrefab.AddComponent<BoxCollider>().size = Vector3.one * .4f;
        bolt.spawnPrefab.transform.position = new Vector3(0, -50, 0);
        HostWorld.Round.allItemsList.itemsList.Add(bolt);
        // Placed at (0, 1.6, 2) with a value of 57 that must survive packing and unpacking.
        var scrap = Object.Instantiate(bolt.spawnPrefab, new Vector3(0, 1.6f, 2), Quaternion.identity, null).GetComponent<GrabbableObject>();
        scrap.SetScrapValue(57);
        scrap.NetworkObject.Spawn();
        var vault = HoldGear(GearKind.GravityVault);
        vault.ItemActivate(true, true);
        HostWorld.Run(.2f);
        // The scrap is destroyed once packed.
        Assert.False(scrap);
        var display = vault.GetComponent<NagroItem>();
        var record = NagroPlugin.Instance.campaign.Find(display.Serial);
        // The packed value is kept in the vault's campaign record, found by the held item's
        // serial.
        Assert.Equal(57, record.Cargo.Single().Value);
        Assert.Equal(1, display.CargoCount);
        // Carry weight of the loaded vault, compared to three decimal places.
        Assert.Equal(1.2f, NagroPlugin.CarryWeight(vault), 3);
        // The left/right interact unpacks the cargo.
        vault.ItemInteractLeftRightOnClient(false);
        HostWorld.Run(.2f);
        Assert.Empty(record.Cargo);
        // One unpack leaves both the record's Charges and the display's Unpacks at 2.
        Assert.Equal(2, record.Charges);
        Assert.Equal(2, display.Unpacks);
        // A spawned prop of the same Item and worth 57 exists again.
        Assert.Contains(Object.FindObjectsOfType<PhysicsProp>(), prop => prop.itemProperties == bolt && prop.scrapValue == 57 && prop.IsSpawned);
    }

    [Fact]
    public void KitHeldFiveSecondsOverADeadCrewmatesBodyRevivesThem()
    {
        HostWorld.Start("kit");
        var mate = HostWorld.Join();
        mate.transform.position = new Vector3(2, 0, 0);
        mate.KillPlayerServerRpc(1, true, Vector3.zero, 0, 0, Vector3.zero);
        var kit = HoldGear(GearKind.LastShiftKit);
        kit.ItemActivate(true, true);
        // At 4.5 s the hold is not done; one more second, 5.5 s in all, passes the five-second
        // hold, reviving the mate at 40 health and using up the kit.
        HostWorld.Run(4.5f);
        Assert.True(mate.isPlayerDead);
        HostWorld.Run(1);
        Assert.False(mate.isPlayerDead);
        Assert.Equal(40, mate.health);
        Assert.False(kit);
    }

    [Fact]
    public void ReleasingTheKitEndsItsChannel()
    {
        HostWorld.Start("kit");
        var mate = HostWorld.Join();
        mate.KillPlayerServerRpc(1, true, Vector3.zero, 0, 0, Vector3.zero);
        var kit = HoldGear(GearKind.LastShiftKit);
        kit.ItemActivate(true, true);
        HostWorld.Run(2);
        // Releases the use input after 2 s, well short of five.
        HostWorld.Player.ActivateItem_canceled(null);
        HostWorld.Run(4);
        // Four more seconds, 6 s in all, would have passed the hold, yet the mate stays dead and
        // the kit remains.
        Assert.True(mate.isPlayerDead);
        Assert.True(kit);
    }

    [Fact]
    public void RiftLinksTwoWallsAndCarriesThePlayerWhoWalksIntoOne()
    {
        HostWorld.Start("rift");
        // Two walls 0.5 thick centred at x = ±4.25, so their inner faces sit at x = ±4.0.
        foreach (var x in new[] { -4.25f, 4.25f })
        {
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(x, 2.5f, 0);
            wall.size = new Vector3(.5f, 5, 6);
        }
        var rift = HoldGear(GearKind.FreightRift);
        var player = HostWorld.Player;
        // Facing -x (yaw -90) for the first use and +x for the second, so each use aims at a
        // different wall.
        player.transform.rotation = Quaternion.Euler(0, -90, 0);
        rift.ItemActivate(true, true);
        HostWorld.Run(.2f);
        player.transform.rotation = Quaternion.Euler(0, 90, 0);
        rift.ItemActivate(true, true);
        HostWorld.Run(.2f);
        // The second use consumes the rift item and marks its campaign record Consumed.
        Assert.False(rift);
        var record = NagroPlugin.Instance.campaign.Gear.Single(gear => gear.Kind == GearKind.FreightRift);
        Assert.Equal(TokenStatus.Consumed, record.Status);
        // Starting 0.4 short of the left wall's face at x = -4.0 and walking into it, the player
        // must come out by the right wall, between x = 3 and 3.5, within half a second.
        player.transform.SetPositionAndRotation(new Vector3(-3.6f, 0, 0), Quaternion.Euler(0, -90, 0));
        player.moveInputVector = new Vector2(0, 1);
        HostWorld.Run(.5f);
        Assert.True(player.transform.position.x > 3 && player.transform.position.x < 3.5f);
        player.moveInputVector = Vector2.zero;
        HostWorld.Run(91);
        Assert.Null(record.A);
    }

    /// <summary>
    /// An enemy whose Update only counts calls, so the test can tell whether enemy updates are held
    /// back.
    /// </summary>
    class Crawler : EnemyAI
    {
        internal int Steps;
        void Update() => Steps++;
    }

    [Fact]
    public void CoreFreezesEnemiesForThirtySecondsOfTheDayThenReleasesThem()
    {
        HostWorld.Start("core");
        // A level with planetHasTime, so the day clock advances once the freeze ends, as checked
        // below.
        HostWorld.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        HostWorld.Round.currentLevel.planetHasTime = true;
        var crawler = new GameObject("Crawler").AddComponent<Crawler>();
        crawler.gameObject.AddComponent<BoxCollider>();
        HostWorld.Run(.2f);
        var core = HoldGear(GearKind.OvertimeCore);
        core.ItemActivate(true, true);
        // Wall-clock start of the freeze, used to wait out its thirty seconds.
        var started = System.DateTime.UtcNow;
        HostWorld.Run(.2f);
        Assert.True(NagroPlugin.Instance.Frozen);
        Assert.False(core);
        int steps = crawler.Steps;
        float day = HostWorld.Clock.normalizedTimeOfDay;
        // Five seconds of run time: no crawler steps, no day progress, collider off, one enemy
        // frozen.
        HostWorld.Run(5);
        Assert.Equal(steps, crawler.Steps);
        Assert.Equal(day, HostWorld.Clock.normalizedTimeOfDay);
        Assert.False(crawler.GetComponent<BoxCollider>().enabled);
        Assert.Equal(1, GearEffects.FrozenCount);
        // The time stop's end is kept in real time, so the test waits for it.
        System.Threading.Thread.Sleep(started.AddSeconds(30.5) - System.DateTime.UtcNow);
        // Twenty-six more seconds of run time after the wait; steps, day time and the collider
        // come back and the frozen count returns to 0.
        HostWorld.Run(26);
        Assert.False(NagroPlugin.Instance.Frozen);
        Assert.True(crawler.Steps > steps);
        Assert.True(HostWorld.Clock.normalizedTimeOfDay > day);
        Assert.True(crawler.GetComponent<BoxCollider>().enabled);
        Assert.Equal(0, GearEffects.FrozenCount);
    }
}
