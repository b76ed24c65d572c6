/*
 * Integration tests that drive the machine in a simulated host world: a held token goes in through
 * the slot trigger, the lever starts the draw, and the host clock runs until the prize is paid.
 * Shared helpers put a prop in hand, hold a trigger for a set time, stand the player at the
 * machine and rig a token's seed to a wanted prize kind. The tests check reservation and
 * consumption of tokens, payment into crew wallets instead of group credits, and company parcels
 * that keep the draw open until every piece is picked up.
 */
using System.Collections.Generic;
using System.Linq;
using Galtavo.Economy;
using Nagrodomad;
using Newtonsoft.Json;
using Unity.Netcode;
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
        // Interact fires only if the time held reaches the trigger's timeToHold, otherwise the
        // hold is cancelled, which is how the 0.3 second insert in the first test leaves no draw.
        trigger.InteractEarly(HostWorld.Player);
        HostWorld.Run(seconds);
        if (seconds >= trigger.timeToHold) trigger.Interact(HostWorld.Player.transform);
        else trigger.StopInteraction();
        HostWorld.Run(.2f);
    }

    /// <summary>
    /// The machine's slot and lever triggers, with the local player standing at the machine.
    /// </summary>
    internal static InteractTrigger[] AtMachine()
    {
        var world = NagroPlugin.Instance.world;
        HostWorld.Player.transform.position = world.InteractionPoint;
        // Callers take the first trigger found as the slot and the second as the lever, so this
        // relies on the order of the machine's children.
        return world.Root.GetComponentsInChildren<InteractTrigger>();
    }

    /// <summary>
    /// Inserts the token through the slot, pulls the lever and waits until the draw is paid.
    /// </summary>
    static void Play(GrabbableObject token)
    {
        Hold(token);
        var triggers = AtMachine();
        Use(triggers[0], 1);
        Use(triggers[1], 1);
        // Eleven seconds is the wait the tests allow for the pulled lever's draw to finish paying.
        HostWorld.Run(11);
    }

    /// <summary>
    /// Gives the token a seed whose draw rolls a prize of that kind.
    /// </summary>
    static void Rig(NagroItem token, PrizeKind kind)
    {
        var campaign = NagroPlugin.Instance.campaign;
        // Searches seeds 0 to 9999 for the first whose roll has the wanted kind, rolling on a copy
        // of UniqueBag so the search leaves the campaign's bag unchanged; First throws if no seed
        // fits.
        campaign.Find(token.Serial).Seed = Enumerable.Range(0, 10000).First(seed =>
        {
            int bag = campaign.UniqueBag;
            return Rules.Roll(seed, token.Kind == GearKind.SuperToken, ref bag).Kind == kind;
        });
    }

    [Fact]
    public void InsertedTokenPulledLeverDrawsItsSeededPrizeAndConsumesTheToken()
    {
        HostWorld.Start("draw");
        SaleTests.Sell(HostWorld.Clock.profitQuota * 2);
        var plugin = NagroPlugin.Instance;
        var triggers = AtMachine();
        InteractTrigger slot = triggers[0], lever = triggers[1];
        // Pulling the lever with no token inserted starts no draw.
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
            // A destroyed Unity object converts to false, so this checks the inserted token's prop
            // is gone.
            Assert.False(token.Prop);
            Assert.Equal(TokenStatus.Reserved, plugin.campaign.Find(token.Serial).Status);
            Use(lever, 1);
            HostWorld.Run(11);
            Assert.Equal(TokenStatus.Consumed, plugin.campaign.Find(token.Serial).Status);
            Assert.Equal(token.Serial, plugin.snapshot.Receipt.Token);
            // A money prize shows only as higher group credits; any other prize spawns a reward
            // whose pickup closes the draw.
            if (draw.Prize.Kind == PrizeKind.Money) { Assert.True(HostWorld.Terminal.groupCredits > credits); continue; }
            var reward = Object.FindObjectsOfType<NagroItem>().First(item => draw.RewardIds().Contains(item.Serial));
            Hold(reward.Prop);
            HostWorld.Run(1);
            Assert.Null(plugin.campaign.Draw);
        }
    }

    [Fact]
    public void WalletDrawPaysEachParticipantsBalanceAndWaitsWhileTheWalletIsNotReady()
    {
        HostWorld.Start("wallet");
        HostWorld.Player.playerSteamId = 76561190000000001;
        ES3.Save(CrewWallet.SaveKey, "not a ledger", "wallet");
        var wallet = new GameObject("BepInEx_Manager").AddComponent<CrewWallet>();
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        var plugin = NagroPlugin.Instance;
        var token = SaleTests.Tokens().Single();
        Hold(token.Prop);
        Use(AtMachine()[0], 1);
        // With an unreadable ledger saved, inserting is refused: no draw starts and the token
        // stays in the player's hand.
        Assert.Null(plugin.campaign.Draw);
        Assert.Same(token.Prop, HostWorld.Player.currentlyHeldObjectServer);
        Object.Destroy(wallet.gameObject);
        var absent = new CrewWallet.Account { Player = "steam:7", Balance = 250 };
        ES3.Save(CrewWallet.SaveKey, JsonConvert.SerializeObject(new CrewWallet.Ledger { Wallets = { absent } }), "wallet");
        wallet = new GameObject("BepInEx_Manager").AddComponent<CrewWallet>();
        var heard = new List<string>();
        CrewWallet.Paid = (player, cents) => heard.Add(player);
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        var super = SaleTests.Tokens().Single(t => t.Kind == GearKind.SuperToken);
        Rig(super, PrizeKind.Money);
        int credits = HostWorld.Terminal.groupCredits;
        Play(super.Prop);
        var receipt = plugin.snapshot.Receipt;
        Assert.Equal("wallet", receipt.Backend);
        // Two members: the local player, under the steam id set above, and the saved steam:7
        // account.
        Assert.Equal(2, receipt.Members);
        var balances = wallet.ledger.Wallets.ToDictionary(a => a.Player, a => a.Balance);
        // Balances are in cents: each member gains Amount times 100, on top of the 250 the saved
        // account already held, while the terminal's group credits stay unchanged.
        Assert.Equal(250 + receipt.Amount * 100, balances["steam:7"]);
        Assert.Equal(receipt.Amount * 100, balances["steam:76561190000000001"]);
        Assert.Equal(balances.Keys.OrderBy(k => k), heard.OrderBy(k => k));
        Assert.Equal(credits, HostWorld.Terminal.groupCredits);
        // The receipt id is stored both in the wallet's receipts and in the saved campaign, each
        // read back from the same save file.
        Assert.Contains(receipt.Id, ES3.Load<string>(Wallet.ReceiptsKey, "wallet", null));
        Assert.Equal(receipt.Id, JsonConvert.DeserializeObject<Campaign>(ES3.Load<string>("galtavo.nagrodomad.campaign.v1", "wallet", null)).Receipt.Id);
    }

    [Fact]
    public void CompanyItemPrizePaysASerialedParcelAtTheHatchAndClosesOnceAllArePickedUp()
    {
        HostWorld.Start("parcel");
        // Registers one item per company name, with a prefab named from the name without spaces,
        // for the parcel to spawn from.
        foreach (var name in Rules.CompanyNames)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.spawnPrefab = new GameObject("Galtavo" + name.Replace(" ", ""));
            item.spawnPrefab.AddComponent<NetworkObject>();
            item.spawnPrefab.AddComponent<PhysicsProp>().itemProperties = item;
            item.spawnPrefab.transform.position = new Vector3(0, -50, 0);
            HostWorld.Round.allItemsList.itemsList.Add(item);
        }
        SaleTests.Sell(HostWorld.Clock.profitQuota);
        var plugin = NagroPlugin.Instance;
        var token = SaleTests.Tokens().Single();
        Rig(token, PrizeKind.CompanyItem);
        Play(token.Prop);
        var draw = plugin.campaign.Draw;
        Assert.Equal(Rules.ParcelCount(false), draw.RewardSerials.Count);
        foreach (var serial in draw.RewardSerials)
        {
            var record = plugin.campaign.Find(serial);
            var prop = plugin.live[serial];
            Assert.Equal(GearKind.CompanyReward, record.Kind);
            Assert.Equal(record.External, prop.itemProperties.itemName);
            Assert.True(prop.IsSpawned && Vector3.Distance(prop.transform.position, plugin.world.RewardPoint) < 1.5f);
            // The draw stays open until every parcel piece has been picked up, including while the
            // last one still lies at the hatch.
            Assert.NotNull(plugin.campaign.Draw);
            Hold(prop);
            HostWorld.Run(1);
        }
        Assert.Null(plugin.campaign.Draw);
    }
}
