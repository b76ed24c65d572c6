// Stand-in for the Crew Wallet plug-in, another program that is not here: only what the mod's
// Wallet reads by reflection. Loaded as BepInEx loads a plug-in, as a component; when it wakes it
// loads its ledger from the current save slot, and it is ready once that ledger has been read.
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;

namespace Galtavo.Economy
{
    [BepInPlugin("galtavo.crewwallet", "Crew Wallet", "1.0.0")]
    public class CrewWallet : BaseUnityPlugin
    {
        public static CrewWallet instance;
        public static readonly string SaveKey = "Galtavo.PersonalWallet.v1";
        /// <summary>Hears each payment: the account and the amount in cents.</summary>
        public static Action<string, long> Paid;
        public string slot;
        public Ledger ledger;

        public class Ledger { public List<Account> Wallets = new(); }
        public class Account { public string Player; public long Balance; public int LastParticipation; }

        void Awake()
        {
            instance = this;
            slot = GameNetworkManager.Instance.currentSaveFileName;
            try { ledger = JsonConvert.DeserializeObject<Ledger>(ES3.Load<string>(SaveKey, slot, null) ?? "{}"); }
            catch (JsonException e) { Logger.LogError("Unreadable ledger: " + e.Message); }
        }

        public bool Ready() => ledger != null;
    }
}
