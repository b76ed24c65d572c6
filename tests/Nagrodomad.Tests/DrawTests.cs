using System.Linq;
using Nagrodomad;
using UnityEngine;
using Xunit;

public class DrawTests
{
    /// <summary>
    /// Puts the prop in the local player's first slot, in hand, as the game's grab does.
    /// </summary>
    internal static void Hold(GrabbableObject prop)
    {
        var player = HostWorld.Player;
        player.ItemSlots[0] = prop;
        player.currentItemSlot = 0;
        player.currentlyHeldObjectServer = prop;
        prop.playerHeldBy = player;
        prop.isHeld = true;
    }

    /// <summary>
    /// Holds the interact key on the trigger for that long, as the game's player does.
    /// </summary>
    internal static void Use(InteractTrigger trigger, float seconds)
    {
        trigger.InteractEarly(HostWorld.Player);
        HostWorld.Run(seconds);
        if (seconds >= trigger.timeToHold) trigger.Interact(HostWorld.Player.transform);
        else trigger.StopInteraction();
        HostWorld.Run(.2f);
    }

    [Fact]
    public void InsertedTokenPulledLeverDrawsItsSeededPrizeAndConsumesTheToken()
    {
        HostWorld.Start("draw");
        SaleTests.Sell(HostWorld.Clock.profitQuota * 2);
        var plugin = NagroPlugin.Instance;
        var triggers = plugin.world.Root.GetComponentsInChildren<InteractTrigger>();
        InteractTrigger slot = triggers[0], lever = triggers[1];
        HostWorld.Player.transform.position = plugin.world.InteractionPoint;
        Use(lever, 1);
        Assert.Null(plugin.campaign.Draw);
        foreach (var token in SaleTests.Tokens().OrderBy(t => t.Kind))
        {
            int credits = HostWorld.Terminal.groupCredits;
            Hold(token.Prop);
            Use(slot, .3f);
            Assert.Null(plugin.campaign.Draw);
            Use(slot, 1);
            var draw = plugin.campaign.Draw;
            Assert.True(draw.AwaitingLever);
            Assert.Equal(token.Serial, draw.Token);
            Assert.False(token.Prop);
            Assert.Equal(TokenStatus.Reserved, plugin.campaign.Find(token.Serial).Status);
            Use(lever, 1);
            HostWorld.Run(11);
            Assert.Equal(TokenStatus.Consumed, plugin.campaign.Find(token.Serial).Status);
            Assert.Equal(token.Serial, plugin.snapshot.Receipt.Token);
            if (draw.Prize.Kind == PrizeKind.Money) { Assert.True(HostWorld.Terminal.groupCredits > credits); continue; }
            var reward = Object.FindObjectsOfType<NagroItem>().First(item => draw.RewardIds().Contains(item.Serial));
            Hold(reward.Prop);
            HostWorld.Run(1);
            Assert.Null(plugin.campaign.Draw);
        }
    }
}
