/*
 * Checks the campaign across a save and reload. Two quotas' worth of sales and a held kit give
 * serials 1, 2 and 3, which come back on the same save slot with the kit's kind. Resetting saved
 * values empties the gear and writes the emptied JSON. A corrupt save leaves the plugin not ready,
 * keeps the items, and is not overwritten by the next save.
 */
using System.Linq;
using Nagrodomad;
using UnityEngine;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// Sorted so the comparison does not depend on scene order.
    /// </summary>
    static int[] Serials() => Object.FindObjectsOfType<NagroItem>().Select(item => item.Serial).OrderBy(serial => serial).ToArray();

    [Fact]
    public void MintedItemsComeBackWithTheirSerialsOnTheSameSlotAResetStartsAfreshAndACorruptCampaignIsRefused()
    {
        HostWorld.Start("save");
        SaleTests.Sell(HostWorld.Clock.profitQuota * 2);
        GearTests.HoldGear(GearKind.LastShiftKit);
        HostWorld.Run(.5f);
        var serials = Serials();
        Assert.Equal(new[] { 1, 2, 3 }, serials);
        GameNetworkManager.Instance.SaveItemsInShip();
        HostWorld.Start("save", keepSave: true);
        var plugin = NagroPlugin.Instance;
        Assert.Equal(serials, Serials());
        Assert.Equal(serials, plugin.campaign.Gear.Select(gear => gear.Serial).OrderBy(serial => serial));
        Assert.Equal(GearKind.LastShiftKit, plugin.campaign.Find(3).Kind);
        GameNetworkManager.Instance.ResetSavedGameValues();
        Assert.Empty(plugin.campaign.Gear);
        Assert.Equal(plugin.Json(), ES3.Load<string>(NagroPlugin.SaveKey, "save", null));
        Engine.Reset();
        ES3.Save(NagroPlugin.SaveKey, "{ not a campaign", "save");
        HostWorld.Start("save", keepSave: true);
        Assert.False(plugin.Ready());
        Assert.Equal(serials, Serials());
        GameNetworkManager.Instance.SaveItemsInShip();
        Assert.Equal("{ not a campaign", ES3.Load<string>(NagroPlugin.SaveKey, "save", null));
    }
}
