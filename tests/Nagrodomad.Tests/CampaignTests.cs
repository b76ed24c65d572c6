/*
 * Unit tests for the campaign ledger and draw rules: token minting from sales, which tokens
 * Reserve accepts and the seeded roll it copies, the checks in Valid, the unique bag, and seeded
 * company parcels.
 */
using System.Linq;
using Nagrodomad;
using Xunit;

public class CampaignTests
{
    [Fact]
    public void SalesMintOneTokenPerThresholdPerQuota()
    {
        var campaign = new Campaign();
        // Crossing the quota (120 of 100) mints a Token and reaching double (200) a SuperToken;
        // 400 mints nothing more, and the later 50 neither mints nor lowers Sold, which ends at
        // 400 rather than the sum of the four figures.
        Assert.Equal(new[] { GearKind.Token }, campaign.RecordSale(0, 100, 120, new[] { "a" }).Select(g => g.Kind));
        Assert.Equal(new[] { GearKind.SuperToken }, campaign.RecordSale(0, 100, 200, null).Select(g => g.Kind));
        Assert.Empty(campaign.RecordSale(0, 100, 400, null));
        Assert.Empty(campaign.RecordSale(0, 100, 50, null));
        Assert.Equal(400, campaign.Quotas.Single().Sold);
        Assert.All(campaign.Gear, g => Assert.Equal(TokenStatus.PendingSpawn, g.Status));
        Assert.True(campaign.Valid());
    }

    [Fact]
    public void ReserveRefusesAnythingButOneIssuedTokenAndIsSeeded()
    {
        var campaign = new Campaign();
        var token = campaign.RecordSale(0, 1000, 1000, null).Single();
        Assert.Null(campaign.Reserve(token.Serial, "credits", 0, 0));
        token.Status = TokenStatus.Issued;
        Assert.Null(campaign.Reserve(token.Serial, "shop", 0, 0));
        var vault = campaign.Add(GearKind.GravityVault);
        Assert.Null(campaign.Reserve(vault.Serial, "credits", 0, 0));
        // Roll takes the bag by ref, so the test rolls on a copy of UniqueBag to predict the prize
        // without changing the campaign's bag.
        int bag = campaign.UniqueBag;
        var expected = Rules.Roll(token.Seed, false, ref bag);
        var draw = campaign.Reserve(token.Serial, "credits", 5, 100);
        Assert.Equal(expected.Kind, draw.Prize.Kind);
        Assert.Equal(expected.Index, draw.Prize.Index);
        Assert.True(draw.Incident);
        Assert.Equal(150, draw.BaseMoney);
        Assert.Equal(TokenStatus.Reserved, token.Status);
        var second = campaign.Add(GearKind.Token);
        Assert.Null(campaign.Reserve(second.Serial, "credits", 5, 0));
        Assert.True(campaign.Valid());
    }

    [Fact]
    public void ValidRefusesBrokenCampaigns()
    {
        var campaign = new Campaign();
        campaign.Add(GearKind.Token);
        Assert.True(campaign.Valid());
        campaign.NextSerial = 1;
        Assert.False(campaign.Valid());
        // Restoring NextSerial to 2 makes the serial check pass again, so the next failure comes
        // from the charge count alone.
        campaign.NextSerial = 2;
        campaign.Gear[0].Charges = 9;
        Assert.False(campaign.Valid());
    }

    [Fact]
    public void UniqueBagGivesEachUniqueOnceBeforeRepeating()
    {
        // A bag of 15 has four set bits; rolls that are not unique must leave it untouched, and
        // after four distinct uniques, indexes 2 to 5, it is empty.
        int bag = 15, seed = 0, found = 0;
        var seen = new System.Collections.Generic.HashSet<int>();
        while (found < 4)
        {
            int before = bag;
            var prize = Rules.Roll(seed++, true, ref bag);
            if (prize.Kind != PrizeKind.Unique) { Assert.Equal(before, bag); continue; }
            Assert.True(seen.Add(prize.Index));
            found++;
        }
        Assert.Equal(0, bag);
        Assert.Equal(new[] { 2, 3, 4, 5 }, seen.OrderBy(i => i));
    }

    [Fact]
    public void CompanyParcelIsSeededAndStartsRareForSuper()
    {
        var available = Enumerable.Range(0, Rules.CompanyNames.Length).ToArray();
        var parcel = Rules.CompanyParcel(7, true, available);
        Assert.Equal(5, parcel.Length);
        Assert.Contains(parcel[0], Rules.RareCompanyItems);
        Assert.Equal(parcel.Length, parcel.Distinct().Count());
        // Reversing the available list gives the same parcel, so the result depends on seed and
        // kind, not on input order.
        Assert.Equal(parcel, Rules.CompanyParcel(7, true, available.Reverse()));
        Assert.Equal(2, Rules.CompanyParcel(7, false, new[] { 0, 1 }).Length);
    }
}
