/*
 * Sells scrap through the desk and checks what the mod mints. With a quota of 130, the first 130
 * sale adds a Token, the second adds a SuperToken, and a 400 sale adds none; credits equal the
 * three sales, 130 + 130 + 400 = 660. Tokens can't be put back on the desk, and leaving the
 * company scene marks every gear record Lost.
 */
using System.Linq;
using Nagrodomad;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class SaleTests
{
    /// <summary>
    /// Lays scrap of that value on the desk's counter and sells it, as the game's desk does.
    /// </summary>
    internal static void Sell(int value)
    {
        var scrap = new GameObject("Scrap");
        // The NetworkObject is spawned, then the prop is put on the desk and sold at once; one
        // second of run time lets the sale be handled.
        scrap.AddComponent<NetworkObject>().Spawn();
        scrap.AddComponent<PhysicsProp>().scrapValue = value;
        HostWorld.Desk.AddObjectToDeskServerRpc(scrap.GetComponent<NetworkObject>());
        HostWorld.Desk.SellItemsOnServer();
        HostWorld.Run(1);
    }

    /// <summary>
    /// Treats every kind ordered at or below SuperToken in GearKind as a token.
    /// </summary>
    internal static NagroItem[] Tokens() => Object.FindObjectsOfType<NagroItem>().Where(item => item.Kind <= GearKind.SuperToken).ToArray();

    [Fact]
    public void QuotaSalesMintTokensOnTheCounterAndTheDeskRefusesThem()
    {
        HostWorld.Start("sale");
        HostWorld.Clock.profitQuota = 130;
        Sell(130);
        Assert.Equal(new[] { GearKind.Token }, Tokens().Select(t => t.Kind));
        Sell(130);
        Assert.Equal(new[] { GearKind.Token, GearKind.SuperToken }, Tokens().Select(t => t.Kind).OrderBy(k => k));
        Sell(400);
        Assert.Equal(2, Tokens().Length);
        Assert.Equal(660, HostWorld.Terminal.groupCredits);
        var token = Tokens()[0].GetComponent<GrabbableObject>();
        HostWorld.Player.currentlyHeldObjectServer = token;
        // Both ways of placing a token on the desk leave the counter empty.
        HostWorld.Desk.PlaceItemOnCounter(HostWorld.Player);
        Assert.Empty(HostWorld.Desk.itemsOnCounter);
        HostWorld.Desk.AddObjectToDeskServerRpc(token.NetworkObject);
        Assert.Empty(HostWorld.Desk.itemsOnCounter);
        UnityEngine.SceneManagement.SceneManager.UnloadScene("CompanyBuilding");
        Assert.All(NagroPlugin.Instance.campaign.Gear, reward => Assert.Equal(TokenStatus.Lost, reward.Status));
    }
}
