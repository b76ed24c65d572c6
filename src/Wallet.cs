/*
 * Pays prize money into an external CrewWallet found by reflection. Find takes the first live
 * wallet type that offers either a static batch API or a legacy instance whose ledger has the
 * expected fields, and Participants and Grant follow that path. The legacy grant credits a copy of
 * the ledger, records the receipt and saves wallet, campaign and receipts to the open save. Only
 * then does it swap the copy in and notify listeners.
 */
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Nagrodomad
{
    internal static class Wallet
    {
        const BindingFlags Static=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static;
        const BindingFlags Instance=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
        const string WalletKey="Galtavo.PersonalWallet.v1";
        internal const string ReceiptsKey="galtavo.nagrodomad.walletReceipts.v1";
        static System.Collections.Generic.IEnumerable<System.Type> Types=>
            AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("Galtavo.Economy.CrewWallet",false)).Where(t=>t!=null);
        static object Owner(Type type)=>type.GetField("instance",Static)?.GetValue(null);
        /// <summary>
        /// Present is also true when either of two plugins is loaded without a live wallet, while
        /// Active needs a usable one.
        /// </summary>
        internal static bool Present=>Types.Any(t=>Owner(t) is UnityEngine.Object u&&u)||Chainloader.PluginInfos.ContainsKey("galtavo.companygym")||Chainloader.PluginInfos.ContainsKey("galtavo.zabkowysklep"); 
        static Type Find()
        {
            foreach(var type in Types)
            {
                if(Owner(type) is not UnityEngine.Object owner||!owner)continue;
                var active=type.GetProperty("IsActive",Static);
                // A type with IsActive is used only through the batch API. If it lacks
                // TryGrantBatch, it is skipped rather than tried as legacy.
                if(active!=null){if(GrantMethod(type)!=null&&(bool)active.GetValue(null,null))return type;continue;}
                if(LegacySupported(type)&&(bool)type.GetMethod("Ready",Instance).Invoke(owner,null))return type;
            }
            return null;
        }
        /// <summary>
        /// Only an exact match on all five parameter types counts.
        /// </summary>
        static MethodInfo GrantMethod(Type type)=>type.GetMethod("TryGrantBatch",Static,null,new[]{typeof(string),typeof(string[]),typeof(long),typeof(string),typeof(string)},null);
        static bool LegacySupported(Type type)
        {
            var ledger=type.GetField("ledger",Instance)?.FieldType;
            var list=ledger?.GetField("Wallets",Instance)?.FieldType;
            var account=list!=null&&list.IsGenericType?list.GetGenericArguments()[0]:null;
            // These shape checks match the casts and SetValue calls that the legacy Participants
            // and grant code make later.
            return type.GetField("SaveKey",Static)?.GetValue(null) as string==WalletKey
                && type.GetField("slot",Instance)?.FieldType==typeof(string) && type.GetMethod("Ready",Instance,null,Type.EmptyTypes,null)?.ReturnType==typeof(bool)
                && list!=null && typeof(IList).IsAssignableFrom(list) && account?.GetField("Player",Instance)?.FieldType==typeof(string)
                && account.GetField("Balance",Instance)?.FieldType==typeof(long) && account.GetField("LastParticipation",Instance)?.FieldType==typeof(int);
        }
        internal static bool Active=>Find()!=null;
        internal static string Description
        {
            get{var t=Find();return t==null?"unavailable":t.Assembly.GetName().Name+(GrantMethod(t)==null?" (legacy BM adapter)":" (batch BM API)");}
        }
        internal static string[] Participants(int cycle)
        {
            var type=Find();
            if(type==null)return Array.Empty<string>();
            var batch=type.GetMethod("ParticipatingAccounts",Static);
            if(batch!=null)return (string[])batch.Invoke(null,new object[] { cycle });
            return Accounts(type.GetField("ledger",Instance).GetValue(Owner(type))).Cast<object>()
                .Where(a=>(int)Field(a,"LastParticipation")==cycle).Select(a=>(string)Field(a,"Player")).ToArray();
        }
        internal static bool Grant(string receipt,string[] people,int amount,string json)
        {
            var type=Find();if(type==null)return false;
            // An amount of 25 becomes 2500 cents.
            long cents=checked(amount*100L);
            var batch=GrantMethod(type);
            if(batch==null)return GrantLegacy(type,receipt,people,cents,json);
            return (bool)batch.Invoke(null,new object[] { receipt,people,cents,NagroPlugin.SaveKey,json });
        }
        static object Field(object value,string name)=>value.GetType().GetField(name,Instance).GetValue(value);
        static IList Accounts(object ledger)=>(IList)Field(ledger,"Wallets");
        static bool GrantLegacy(Type type,string receipt,string[] people,long cents,string json)
        {
            if(string.IsNullOrEmpty(receipt)||receipt.Length>200||people==null||people.Length>256||cents<=0||cents>100000000
                ||string.IsNullOrEmpty(json))return false;
            var distinct=people.Distinct().ToArray();
            if(distinct.Length==0||distinct.Any(k=>string.IsNullOrEmpty(k)||k.Length>150))return false;
            var owner=Owner(type);
            string slot=(string)type.GetField("slot",Instance).GetValue(owner);
            // Grants are refused unless the wallet's slot is the save that is currently open.
            if(slot!=GameNetworkManager.Instance.currentSaveFileName)return false;
            var ledgerField=type.GetField("ledger",Instance);
            object ledger=ledgerField.GetValue(owner);
            // Changes go into a JSON copy of the ledger, so an early false or a failed save leaves
            // the live ledger as it was.
            object next=JsonConvert.DeserializeObject(JsonConvert.SerializeObject(ledger,NagroPlugin.JsonSettings),ledger.GetType(),NagroPlugin.JsonSettings);
            ES3File file=null;
            // A cached file is reused when present; otherwise a new one is opened for the slot.
            bool known=ES3File.cachedFiles!=null&&ES3File.cachedFiles.TryGetValue(slot,out file);
            if(!known)file=new ES3File(slot);
            // Old values are kept so a failed save can be rolled back.
            string oldWallet=file.Load<string>(WalletKey,null);
            string oldCampaign=file.Load<string>(NagroPlugin.SaveKey,null);
            string oldReceipts=file.Load<string>(ReceiptsKey,null);
            var receipts=oldReceipts==null?new System.Collections.Generic.List<string>()
                :JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(oldReceipts,NagroPlugin.JsonSettings)
                ??throw new FormatException("Invalid Nagrodomad wallet receipts.");
            // A receipt that is already listed skips crediting, but the campaign is still saved
            // and true is returned, so a retried grant pays only once.
            bool duplicate=receipts.Contains(receipt);
            if(!duplicate)
            {
                var nextAccounts=Accounts(next);var account=nextAccounts.GetType().GetGenericArguments()[0];
                foreach(string key in distinct)
                {
                    var entry=nextAccounts.Cast<object>().FirstOrDefault(a=>(string)Field(a,"Player")==key);
                    var balanceField=account.GetField("Balance",Instance);
                    if(entry==null){entry=Activator.CreateInstance(account,true);account.GetField("Player",Instance).SetValue(entry,key);nextAccounts.Add(entry);}
                    else { long before=(long)Field(entry,"Balance");if(before<0||before>long.MaxValue-cents)return false; }
                    // An existing balance below 0, or one within cents of long.MaxValue, returns
                    // false above and discards the partly credited copy.
                    balanceField.SetValue(entry,(long)Field(entry,"Balance")+cents);
                }
                receipts.Add(receipt);
            }
            try
            {
                file.Save(WalletKey,JsonConvert.SerializeObject(next,NagroPlugin.JsonSettings));
                file.Save(NagroPlugin.SaveKey,json);
                file.Save(ReceiptsKey,JsonConvert.SerializeObject(receipts,NagroPlugin.JsonSettings));
                // All three keys go into the file object and are then synced to disk.
                file.Sync(new ES3Settings(slot){location=ES3.Location.File});
            }
            catch
            {
                // Only a cached file needs rolling back; a new one is dropped along with the
                // exception.
                if(known)
                {
                    Restore(file,WalletKey,oldWallet);
                    Restore(file,NagroPlugin.SaveKey,oldCampaign);
                    Restore(file,ReceiptsKey,oldReceipts);
                }
                throw;
            }
            // The copy replaces the live ledger only after saving has succeeded.
            ledgerField.SetValue(owner,next);
            if(!duplicate)
            {
                var paid=(type.GetField("Paid",Static)?.GetValue(null) as Delegate)?.GetInvocationList();
                if(paid!=null)foreach(string key in distinct)foreach(Delegate listener in paid)
                    {
                        // Each listener gets each player and the cents. A failing listener is
                        // logged and the rest still run.
                        try{listener.DynamicInvoke(key,cents);}catch(Exception ex){Debug.LogError("[Nagrodomad] Wallet notification failed: "+ex);}
                    }
            }
            return true;
        }
        static void Restore(ES3File file,string key,string value)
        {
            // A key that was absent before is deleted rather than saved as null.
            if(value==null)file.DeleteKey(key);
            else file.Save(key,value);
        }
    }
}
