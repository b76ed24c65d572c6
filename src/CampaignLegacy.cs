/*
 * Records quota sales, mints a token and a super token when a quota's sales reach one and two
 * times its target, and turns an issued token into the single pending prize draw. Serials come
 * from NextSerial through Add. Reserve rolls the prize from the token's seed with Rules.Roll and
 * stores UniqueBag, Draw and the token status together. Valid checks a loaded campaign.
 */
using System.Collections.Generic;
using System.Linq;

namespace Nagrodomad
{
    [System.Serializable]
    public sealed class Campaign
    {
        public int Schema=1;
        public string Id=System.Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every stored serial must sit below NextSerial. UniqueBag keeps one bit for each unique
        /// prize still to be won, and 15 means all four remain.
        /// </summary>
        public int NextSerial=1,UniqueBag=15;
        public string CoreDay="";
        public long FreezeUtc;
        public List<QuotaRecord> Quotas=new List<QuotaRecord>();
        public List<GearRecord> Gear=new List<GearRecord>();
        public DrawRecord Draw;

        public GearRecord Find(int serial)=>Gear.Find(g=>g.Serial==serial);
        public QuotaRecord Quota(int cycle,int target)
        {
            var q=Quotas.Find(x=>x.Cycle==cycle);
            if(q!=null)return q;
            q=new QuotaRecord{Cycle=cycle,Target=target};Quotas.Add(q);return q;
        }

        public List<GearRecord> RecordSale(int cycle,int target,int sold,IEnumerable<string> people)
        {
            if(cycle<0||target<=0||sold<0)throw new System.ArgumentOutOfRangeException();
            // Keeping the maximum means a report of sold 120 followed by sold 90 leaves 120.
            var q=Quota(cycle,target);q.Sold=System.Math.Max(q.Sold,sold);
            foreach(var p in people??System.Linq.Enumerable.Empty<string>())if(!string.IsNullOrEmpty(p)&&!q.People.Contains(p))q.People.Add(p);
            var minted=new List<GearRecord>();
            if(!q.Normal&&q.Sold>=q.Target){q.Normal=true;minted.Add(Mint(GearKind.Token,q));}
            // The 2L widens the doubling to long, so a target of 1,500,000,000 is compared against
            // 3,000,000,000 instead of wrapping negative.
            if(!q.Super&&q.Sold>=2L*q.Target){q.Super=true;minted.Add(Mint(GearKind.SuperToken,q));}
            return minted;
        }

        private GearRecord Mint(GearKind kind,QuotaRecord q)
        {
            var g=Add(kind);
            // People are copied, so names added to the quota after minting never reach this token.
            g.Cycle=q.Cycle;g.Quota=q.Target;g.People=new List<string>(q.People);g.Status=TokenStatus.PendingSpawn;
            return g;
        }

        public GearRecord Add(GearKind kind)
        {
            // GravityVault gear gets 3 charges and all other kinds get 1, which is the most Valid
            // allows.
            var g=new GearRecord{Serial=NextSerial++,Kind=kind,Seed=System.BitConverter.ToInt32(System.Guid.NewGuid().ToByteArray(),0),Status=TokenStatus.Issued,Charges=kind==GearKind.GravityVault?3:1};
            Gear.Add(g);return g;
        }

        public DrawRecord Reserve(int serial,string backend,double now,float angerChance)
        {
            if(Draw!=null||(backend!="wallet"&&backend!="credits"))return null;
            var g=Find(serial);if(g==null||!g.IsToken||g.Status!=TokenStatus.Issued)return null;
            // Roll clears bits on this copy, and UniqueBag takes the copy only when the draw is
            // stored below.
            int bag=UniqueBag;
            var prize=Rules.Roll(g.Seed,g.Kind==GearKind.SuperToken,ref bag);
            var rng=new System.Random(g.Seed^1312900946);
            // With angerChance 25, an incident happens when the first double is below 0.25, and
            // IncidentAt falls in [3, 6).
            var d=new DrawRecord{Id=Id+":"+g.Serial,Token=g.Serial,TokenKind=g.Kind,Quota=g.Quota,Backend=backend,BaseMoney=Rules.BaseMoney(g.Quota,backend=="wallet"),Prize=prize,Started=now,
                Incident=rng.NextDouble()<System.Math.Max(0,System.Math.Min(100,angerChance))/100d,IncidentAt=3+rng.NextDouble()*3,People=new List<string>(g.People)};
            // Reserved tokens fail the Issued check above, so each token is reserved at most once.
            g.Status=TokenStatus.Reserved;UniqueBag=bag;Draw=d;return d;
        }

        /// <summary>
        /// Only schema 1 passes. A pending draw needs an existing token, a wallet or credits
        /// backend, no payment or reward serial while AwaitingLever, a money multiplier above 0 and
        /// at most 8, and a unique index from 2 to 5.
        /// </summary>
        public bool Valid()=>Schema==1&&!string.IsNullOrEmpty(Id)&&NextSerial>=1&&UniqueBag>=0&&UniqueBag<=15&&Quotas!=null&&Gear!=null&&Gear.Count<=20000&&Quotas.Count<=10000&&
            !Gear.Any(g=>g==null||g.Serial<1||g.Serial>=NextSerial||g.Kind<0||g.Kind>GearKind.Wallet2||g.Charges<0||g.Charges>3||
                g.People==null||g.Status<TokenStatus.Issued||g.Status>TokenStatus.Consumed||g.Quota<0||g.Cargo==null||g.Cargo.Count>6||
                g.Cargo.Any(c=>c==null||string.IsNullOrEmpty(c.Item)||float.IsNaN(c.Weight)||float.IsInfinity(c.Weight)||c.Weight<1||
                    float.IsNaN(c.Battery)||float.IsInfinity(c.Battery)||c.Battery<-1||c.Battery>1))&&
            Gear.Select(g=>g.Serial).Distinct().Count()==Gear.Count&&
            !Quotas.Any(q=>q==null||q.Cycle<0||q.Target<1||q.Sold<0||q.People==null)&&(Draw==null||
            ((Find(Draw.Token)?.IsToken??false)&&Draw.Prize!=null&&!string.IsNullOrEmpty(Draw.Id)&&Draw.People!=null&&Draw.BaseMoney>=0&&
            (Draw.Backend=="wallet"||Draw.Backend=="credits")&&(Draw.TokenKind==GearKind.Token||Draw.TokenKind==GearKind.SuperToken)&&
            (!Draw.AwaitingLever||(!Draw.Paid&&Draw.RewardSerial==0))&&
            !double.IsNaN(Draw.Started)&&!double.IsInfinity(Draw.Started)&&(Draw.Prize.Kind==PrizeKind.Money?Draw.Prize.Multiplier>0&&Draw.Prize.Multiplier<=8:
            (Draw.Prize.Kind==PrizeKind.CompanyItem?Draw.Prize.Index>=0&&Draw.Prize.Index<Rules.CompanyNames.Length:(Draw.Prize.Kind==PrizeKind.Unique&&Draw.Prize.Index>=2&&Draw.Prize.Index<=5)))));
    }
}
