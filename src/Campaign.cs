/*
 * Keeps a campaign's quota results and issued gear, and turns prize-wheel spins into outcomes
 * fixed by each token's seed. RecordSale raises a quota's sold amount and mints a token and a
 * super token, at most once each per quota, when sales reach one and two times the target. Add
 * gives each gear item the next serial and a random seed. Reserve then takes an issued token,
 * rolls its prize from that seed through Rules.Roll, stores the result as the single pending Draw
 * and marks the token Reserved. Valid checks a loaded campaign's ranges, serial uniqueness and the
 * pending draw's consistency.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nagrodomad {
    [Serializable]
    public sealed class RewardReceipt {
        public string Id = "", Backend = "", Item = "";
        public int Token, Quota, Amount, Items, Members;
    }

    [Serializable]
    public sealed class Campaign {
        /// <summary>
        /// Valid accepts schema 1 through 3.
        /// </summary>
        public int Schema = 3;
        public int NextSerial = 1;
        /// <summary>
        /// Bit mask of unique prizes still available: bits 0 to 3 map to unique indexes 2 to 5, and
        /// 15 means all four remain. Roll clears one bit per unique win and refills the bag once it
        /// is empty.
        /// </summary>
        public int UniqueBag = 15;
        public string Id = Guid.NewGuid().ToString("N");
        public string CoreDay = "";
        public List<QuotaRecord> Quotas = new List<QuotaRecord>();
        public List<GearRecord> Gear = new List<GearRecord>();
        /// <summary>
        /// The single pending draw; while it is set, Reserve refuses to start another.
        /// </summary>
        public DrawRecord Draw;
        public RewardReceipt Receipt;
        public long FreezeUtc;
        public GearRecord Find(int serial) { return Gear.Find(g => g.Serial == serial); }
        /// <summary>
        /// Looks up by cycle only, and target is stored only when the record is created, so a later
        /// call with a different target leaves the first target in place.
        /// </summary>
        public QuotaRecord Quota(int cycle, int target) { var q = Quotas.Find(x => x.Cycle == cycle); if (q != null) return q; q = new QuotaRecord { Cycle = cycle, Target = target }; Quotas.Add(q); return q; }
        /// <summary>
        /// Returns the gear minted by this call, which is empty when no new threshold was crossed.
        /// Example: target 100 and sold 250 mint both a token and a super token at once; a later
        /// report of 300 mints nothing because both flags are already set.
        /// </summary>
        public List<GearRecord> RecordSale(int cycle, int target, int sold, IEnumerable<string> people) {
            if (cycle < 0 || target <= 0 || sold < 0) throw new ArgumentOutOfRangeException();
            // Keeping the maximum means a lower or repeated sale report never lowers progress.
            var q = Quota(cycle, target); q.Sold = Math.Max(q.Sold, sold);
            // Null and empty names are skipped and duplicates kept out, since this list is copied
            // onto each minted token.
            foreach (var p in people ?? Enumerable.Empty<string>()) if (!string.IsNullOrEmpty(p) && !q.People.Contains(p)) q.People.Add(p);
            var minted = new List<GearRecord>();
            if (!q.Normal && q.Sold >= q.Target) { q.Normal = true; minted.Add(Mint(GearKind.Token, q)); }
            // Widening to long keeps the doubling of a very large target from overflowing.
            if (!q.Super && q.Sold >= 2 * (long)q.Target) { q.Super = true; minted.Add(Mint(GearKind.SuperToken, q)); }
            return minted;
        }
        /// <summary>
        /// Minted tokens start as PendingSpawn rather than Issued. They carry a copy of the quota's
        /// people at minting time, so anyone added to the quota later is not added to them.
        /// </summary>
        GearRecord Mint(GearKind kind, QuotaRecord q) { var g = Add(kind); g.Quota = q.Target; g.People = new List<string>(q.People); g.Status = TokenStatus.PendingSpawn; return g; }
        /// <summary>
        /// Serials come from the shared counter and never repeat, which Valid checks by requiring
        /// each serial to be below NextSerial. The seed is the first four bytes of a fresh Guid and
        /// later drives the token's whole prize roll.
        /// </summary>
        public GearRecord Add(GearKind kind) { var g = new GearRecord { Serial = NextSerial++, Kind = kind, Seed = BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0), Status = TokenStatus.Issued, Charges = kind == GearKind.GravityVault ? 3 : 1 }; Gear.Add(g); return g; }
        /// <summary>
        /// Returns null without side effects when a draw is already pending, the backend is neither
        /// wallet nor credits, or the serial is not an issued token.
        /// </summary>
        public DrawRecord Reserve(int serial, string backend, double now, float angerChance) {
            if (Draw != null || backend != "wallet" && backend != "credits") return null;
            var g = Find(serial); if (g == null || !g.IsToken || g.Status != TokenStatus.Issued) return null;
            // Roll works on a copy of the bag, and UniqueBag is only updated after the draw record
            // is built. The second generator is seeded from the token seed, so the incident
            // outcome is fixed for a given token.
            var bag = UniqueBag; var prize = Rules.Roll(g.Seed, g.Kind == GearKind.SuperToken, ref bag); var uncertain = new Random(g.Seed ^ 1312900946);
            // angerChance is a percentage clamped to 0..100, so 150 always triggers an incident
            // and a negative value never does. IncidentAt lands in [3, 6).
            var d = new DrawRecord { Id = Id + ":" + g.Serial, Token = g.Serial, TokenKind = g.Kind, Quota = g.Quota, Backend = backend, BaseMoney = Rules.BaseMoney(g.Quota, backend == "wallet"), Prize = prize, Started = now, Incident = uncertain.NextDouble() < Math.Max(0F, Math.Min(100F, angerChance)) / 100D, IncidentAt = 3D + uncertain.NextDouble() * 3D, People = new List<string>(g.People) }; g.Status = TokenStatus.Reserved; UniqueBag = bag; Draw = d; return d;
        }
        public bool Valid() {
            // Kind, status, charges, cargo weight and battery are range-checked, and serials must
            // be unique and below NextSerial.
            if (Schema < 1 || Schema > 3 || string.IsNullOrEmpty(Id) || NextSerial < 1 || UniqueBag < 0 || UniqueBag > 15 || Quotas == null || Gear == null || Gear.Count > 20000 || Quotas.Count > 10000 || Gear.Any(g => g == null || g.Serial < 1 || g.Serial >= NextSerial || (int)g.Kind < 0 || g.Kind > GearKind.CompanyReward || g.Charges < 0 || g.Charges > 3 || g.People == null || (int)g.Status < 0 || g.Status > TokenStatus.Lost || g.Quota < 0 || g.Cargo == null || g.Cargo.Count > 6 || g.Cargo.Any(c => c == null || string.IsNullOrEmpty(c.Item) || float.IsNaN(c.Weight) || float.IsInfinity(c.Weight) || c.Weight < 1 || float.IsNaN(c.Battery) || float.IsInfinity(c.Battery) || c.Battery < -1 || c.Battery > 1)) || Gear.Select(g => g.Serial).Distinct().Count() != Gear.Count || Quotas.Any(q => q == null || q.Cycle < 0 || q.Target < 1 || q.Sold < 0 || q.People == null)) return false;
            if (Draw == null) return true;
            var drawn = Find(Draw.Token);
            // Reward serials must name existing CompanyReward gear, with no repeats and at most
            // the super parcel size of 5. A nonempty list requires a CompanyItem prize whose
            // RewardSerial is the list's first entry. A draw still awaiting the lever may have
            // nothing paid or assigned.
            if (drawn == null || !drawn.IsToken || Draw.Prize == null || string.IsNullOrEmpty(Draw.Id) || Draw.People == null || Draw.BaseMoney < 0 || Draw.Backend != "wallet" && Draw.Backend != "credits" || Draw.TokenKind != GearKind.Token && Draw.TokenKind != GearKind.SuperToken || Draw.RewardSerials == null || Draw.RewardSerials.Count > Rules.ParcelCount(true) || Draw.RewardSerial < 0 || Draw.RewardSerial != 0 && Find(Draw.RewardSerial) == null || !Draw.RewardSerials.All(s => s > 0 && Find(s)?.Kind == GearKind.CompanyReward) || Draw.RewardSerials.Distinct().Count() != Draw.RewardSerials.Count || Draw.RewardSerials.Count != 0 && (Draw.Prize.Kind != PrizeKind.CompanyItem || Draw.RewardSerial != Draw.RewardSerials[0]) || Draw.AwaitingLever && (Draw.Paid || Draw.RewardSerial != 0 || Draw.RewardSerials.Count != 0) || double.IsNaN(Draw.Started) || double.IsInfinity(Draw.Started)) return false;
            // Roll's money multipliers are 1, 2 or 4, doubled for super tokens, so 8 is the top.
            if (Draw.Prize.Kind == PrizeKind.Money) return Draw.Prize.Multiplier > 0 && Draw.Prize.Multiplier <= 8;
            if (Draw.Prize.Kind == PrizeKind.CompanyItem) return Draw.Prize.Index >= 0 && Draw.Prize.Index < Rules.CompanyNames.Length;
            // Unique indexes 2..5 match Roll's bag bit plus 2.
            return Draw.Prize.Kind == PrizeKind.Unique && Draw.Prize.Index >= 2 && Draw.Prize.Index <= 5;
        }
    }

    public static class Rules {
        public static readonly string[] CompanyNames = { "Return Receipt", "Cargo Tape", "Shrink Gum", "Scrap Drum", "Mutagen Slime", "Ultra Shrink Gum", "Fireball Wand", "Power Bean", "Split Eye", "Brain Jar", "Strange Syringe", "Friend Spawner", "Smile Cannon" };
        /// <summary>
        /// Indexes into CompanyNames; a super parcel's first pick comes from these whenever any are
        /// available.
        /// </summary>
        public static readonly int[] RareCompanyItems = { 5, 6, 7, 10, 11, 12 };
        /// <summary>
        /// Weights are per CompanyNames index, so both weight arrays must keep its length.
        /// </summary>
        static readonly int[] normalCompanyWeights = { 25, 20, 15, 15, 10, 7, 5, 3, 12, 8, 2, 2, 6 };
        static readonly int[] superCompanyWeights = { 15, 10, 5, 5, 10, 15, 20, 20, 12, 8, 5, 10, 12 };
        public static readonly string[] GearNames = { "Reward Token", "Super Token", "Gravity Vault", "Freight Rift", "Last Shift Kit", "Overtime Core" };
        /// <summary>
        /// Wallet pays 3% of the quota clamped to 10..60, and credits pay 15% clamped to 50..500,
        /// with halves rounded away from zero. Example: quota 1000 gives 30 or 150; quota 100 gives
        /// 3 and 15, which are raised to 10 and 50.
        /// </summary>
        public static int BaseMoney(int quota, bool wallet) { return wallet ? Math.Max(10, Math.Min(60, (int)Math.Round(quota * .03, MidpointRounding.AwayFromZero))) : Math.Max(50, Math.Min(500, (int)Math.Round(quota * .15, MidpointRounding.AwayFromZero))); }
        /// <summary>
        /// Picks v in [0, sum) and subtracts weights until it turns negative. Example: weights 50,
        /// 20, 5, 15, 10 with v 72 leave 22, then 2, then -3, so index 2 wins. All-zero or empty
        /// weights reach the throw.
        /// </summary>
        static int Weighted(Random rng, int[] weights) { var v = rng.Next(weights.Sum()); for (var i = 0; i < weights.Length; i++) if ((v -= weights[i]) < 0) return i; throw new InvalidOperationException("Invalid prize weights."); }
        public static int ParcelCount(bool super) { return super ? 5 : 3; }
        public static int ParcelMoneyMultiplier(bool super) { return super ? 2 : 1; }
        public static int[] CompanyParcel(int seed, bool super, IEnumerable<int> available) {
            // Sorting after filtering and removing duplicates makes the result depend only on the
            // seed and the set of items, not on their input order.
            var items = available.Where(i => i >= 0 && i < CompanyNames.Length).Distinct().OrderBy(i => i).ToList();
            var selected = new List<int>(); var keep = new Random(seed ^ 1129335636); var weights = super ? superCompanyWeights : normalCompanyWeights;
            var count = Math.Min(ParcelCount(super), items.Count);
            while (selected.Count < count) {
                // Picks are made without replacement, and the loop ends because count never
                // exceeds the number of items left.
                var pool = super && selected.Count == 0 ? items.Where(RareCompanyItems.Contains).ToArray() : Array.Empty<int>();
                if (pool.Length == 0) pool = items.ToArray();
                var pick = pool[Weighted(keep, pool.Select(i => weights[i]).ToArray())];
                selected.Add(pick); items.Remove(pick);
            }
            return selected.ToArray();
        }
        public static Prize Roll(int seed, bool super, ref int bag) {
            // Outcomes 0..2 are money, 3 is a company item and 4 is a unique; the super weights
            // shift the odds toward items and uniques. The same generator feeds the follow-up
            // draws, so one seed fixes the whole prize.
            var rng = new Random(seed); var main = Weighted(rng, super ? new int[] { 15, 25, 20, 15, 25 } : new int[] { 50, 20, 5, 15, 10 });
            if (main < 3) return new Prize { Kind = PrizeKind.Money, Multiplier = (1 << main) * (super ? 2 : 1) };
            if (main == 3) return new Prize { Kind = PrizeKind.CompanyItem, Index = Weighted(rng, super ? superCompanyWeights : normalCompanyWeights), Multiplier = super ? 4 : 2 };
            // An empty bag refills to all four uniques, so each one comes up once before any
            // repeats. Example: with bag 15, choosing bit 1 leaves bag 13 and gives index 3.
            if (bag == 0) bag = 15;
            int currentBag = bag;
            var bits = Enumerable.Range(0, 4).Where(i => (currentBag & (1 << i)) != 0).ToArray(); var bit = bits[rng.Next(bits.Length)]; bag &= ~(1 << bit); return new Prize { Kind = PrizeKind.Unique, Index = bit + 2 };
        }
    }
}
