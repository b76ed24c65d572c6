/*
 * Checks a death while holding a kit: the player killed at (3, 0, 0) is still dead at 29 s with
 * the kit used up and the ship staying, then by 30.5 s stands at the body with 40 health. A second
 * death, with no kit left, makes the ship leave on its own.
 */
using Nagrodomad;
using UnityEngine;
using Xunit;

public class RevivalTests
{
    [Fact]
    public void KitHolderIsRevivedAtTheBodyWhileDepartureWaitsAndACrewWipeWithoutAKitSendsTheShipAway()
    {
        HostWorld.Start("revival");
        var kit = GearTests.HoldGear(GearKind.LastShiftKit);
        var player = HostWorld.Player;
        var fell = new Vector3(3, 0, 0);
        player.transform.position = fell;
        player.KillPlayer(Vector3.zero);
        HostWorld.Run(29);
        Assert.True(player.isPlayerDead);
        Assert.False(kit);
        Assert.False(HostWorld.Round.shipIsLeaving);
        HostWorld.Run(1.5f);
        Assert.False(player.isPlayerDead);
        Assert.Equal(40, player.health);
        Assert.True(Vector3.Distance(player.transform.position, fell) < .1f);
        Assert.False(HostWorld.Round.allPlayersDead);
        player.KillPlayer(Vector3.zero);
        HostWorld.Run(1);
        Assert.True(HostWorld.Round.shipLeftAutomatically);
    }
}
