/*
 * Runs a server-authoritative reward machine as a BepInEx plugin with Harmony patches. Quota sales
 * become token records in a campaign, saved through ES3 under the current save slot; tokens are
 * spawned on the sale counter, inserted, paid out after a lever pull, and the gear prizes are then
 * used in the field. Clients send JSON requests over named Netcode messages. The server checks
 * each request, mutates the campaign through Change (save, or roll back), then pushes a revisioned
 * Snapshot and one-off NetEvents. Clients apply snapshots to item metadata, portal views and the
 * machine model, and apply events such as notices, consumption, travel and revival. Update rebinds
 * whenever the NetworkManager changes, then every 0.2 s sends a hello and, on the server, runs the
 * fixed tick sequence.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Nagrodomad
{
    /// <summary>
    /// Plugin identity comes from the Id and Version constants. The dependency attribute makes
    /// BepInEx load LethalLib, at version 1.2.0 or later, before this plugin.
    /// </summary>
    [BepInPlugin(Id, "Prize-O-Matic", Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class NagroPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Cached delegate to an outside CarryWeight method, found by reflection in CarryWeight.
        /// While no such type is loaded it stays null, and the lookup runs again on each call.
        /// </summary>
        private static Func<GrabbableObject, float> companyWeight;
        /// <summary>
        /// Message names carry a protocol segment. Requests travel from client to server; state and
        /// event messages travel from server to clients. Bind registers only the handlers that fit
        /// the local role.
        /// </summary>
        private const string RequestMessage = "galtavo.nagrodomad/1/request";
        private const string StateMessage = "galtavo.nagrodomad/1/state";
        private const string EventMessage = "galtavo.nagrodomad/1/event";
        /// <summary>
        /// Set by Bind and cleared by Unbind. Packet sends nothing while this is null.
        /// </summary>
        private CustomMessagingManager messages;
        /// <summary>
        /// Increased once per MakeSnapshot. Clients drop any snapshot for the same campaign id
        /// whose Revision is not above the one they hold.
        /// </summary>
        private long revision;
        public const string Id = "galtavo.nagrodomad";
        public const string Version = "0.2.4";
        /// <summary>
        /// ES3 key inside the slot's save file under which Json() of the campaign is stored.
        /// CreditTerminal writes the same key directly into the ES3 file.
        /// </summary>
        internal const string SaveKey = "galtavo.nagrodomad.campaign.v1";
        /// <summary>
        /// Used for every serialize and deserialize call here. Type names and $-metadata are
        /// ignored and nesting is capped at 24, so an incoming packet can pick neither the runtime
        /// type nor an unbounded depth.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 24
        };
        /// <summary>
        /// Server-side time of each client's last accepted UseGear call, used for the 0.15 s
        /// cooldown.
        /// </summary>
        private readonly Dictionary<ulong, double> lastGearUse = new Dictionary<ulong, double>();
        /// <summary>
        /// Server-side time of each client's last portal travel, used for the 1 s cooldown in
        /// UseGate.
        /// </summary>
        private readonly Dictionary<ulong, double> lastTravel = new Dictionary<ulong, double>();
        /// <summary>
        /// Portal views keyed "serial:side", where side is 0 for anchor A and 1 for anchor B.
        /// UpdateGateModels creates, refreshes and disposes them.
        /// </summary>
        private readonly Dictionary<string, PortalView> gates = new Dictionary<string, PortalView>();
        /// <summary>
        /// Scrap unpacked from a vault, keyed by network object id. Each snapshot sends its
        /// captured state to clients until the object despawns, and MakeSnapshot then drops the
        /// entry.
        /// </summary>
        private readonly Dictionary<ulong, GrabbableObject> restoredCargo = new Dictionary<ulong, GrabbableObject>();
        /// <summary>
        /// Client-side record of which prop instance already had its cargo state restored for a
        /// network id. A respawned object with the same id gets restored again.
        /// </summary>
        private readonly Dictionary<ulong, GrabbableObject> cargoMetadata = new Dictionary<ulong, GrabbableObject>();
        /// <summary>
        /// Original layers of desk colliders that UpdateCounterPickup moved to layer 2. They are
        /// put back at the start of every pass and in Unbind.
        /// </summary>
        private readonly Dictionary<GameObject, int> counterLayers = new Dictionary<GameObject, int>();
        /// <summary>
        /// Static handle used by the Harmony patch classes to reach the live plugin. OnDestroy
        /// clears it.
        /// </summary>
        internal static NagroPlugin Instance;
        /// <summary>
        /// Server-side persisted campaign. It is null until Ready loads it, and Change may swap in
        /// a new object on rollback, so references to it are not held across a Change.
        /// </summary>
        internal Campaign campaign;
        internal NetworkManager net;
        /// <summary>
        /// The machine at the sale counter. The server builds it from the desk; a client builds it
        /// from the snapshot's Machine point.
        /// </summary>
        internal MachineWorld world;
        /// <summary>
        /// Last snapshot: built by Broadcast on the server, accepted by ReceiveState on a client.
        /// </summary>
        internal Snapshot snapshot;
        /// <summary>
        /// Server map from gear serial to its spawned object. Spawn, RegisterExternalGear,
        /// RefreshLive and LoadGearPatch fill it, and MakeSnapshot reads it.
        /// </summary>
        internal readonly Dictionary<int, GrabbableObject> live = new Dictionary<int, GrabbableObject>();
        /// <summary>
        /// Save file name the campaign was loaded for. Ready reloads whenever the game's current
        /// save name differs.
        /// </summary>
        private string slot;
        private string localIdentity;
        /// <summary>
        /// Client id to hello GUID. Account falls back to it when a player has no steam id.
        /// </summary>
        private readonly Dictionary<ulong, string> identities = new Dictionary<ulong, string>();
        /// <summary>
        /// Time each client began holding at the machine. An insert request is honoured only 0.65
        /// to 20 s later.
        /// </summary>
        private readonly Dictionary<ulong, double> holds = new Dictionary<ulong, double>();
        /// <summary>
        /// Time each client began holding the lever. A pull request is honoured only 0.45 to 20 s
        /// later.
        /// </summary>
        private readonly Dictionary<ulong, double> leverHolds = new Dictionary<ulong, double>();
        /// <summary>
        /// Time of each client's last hello, so hellos closer than 0.5 s apart are ignored.
        /// </summary>
        private readonly Dictionary<ulong, double> lastRequest = new Dictionary<ulong, double>();
        /// <summary>
        /// Pending Last Shift Kit revivals keyed by the reviving client. UpdateKitChannels
        /// completes or cancels them.
        /// </summary>
        private readonly Dictionary<ulong, KitChannel> kitChannels = new Dictionary<ulong, KitChannel>();
        private Harmony harmony;
        private bool quitting;
        /// <summary>
        /// Set when the slot's reward save fails to load. Ready and Save refuse to work until the
        /// slot changes or the network is rebound.
        /// </summary>
        private bool invalidSave;
        /// <summary>
        /// Unscaled time of the next 0.2 s tick in Update.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Value of Now at which the next hello is due, two seconds after the last one.
        /// </summary>
        private float nextHello;
        /// <summary>
        /// Reflected private field holding a gift box's contained value. It may be null, and every
        /// use checks it first.
        /// </summary>
        private static readonly FieldInfo giftValue = AccessTools.Field(typeof(GiftBoxItem), "objectInPresentValue");
        /// <summary>
        /// Item serial, revived client and start time of a kit channel.
        /// </summary>
        private sealed class KitChannel
        {
            internal int Item;
            internal ulong Target;
            internal double Since;
        }
        /// <summary>
        /// Bound in Awake. The attack chance is handed to campaign.Reserve and the volume is used
        /// for local effects.
        /// </summary>
        private ConfigEntry<float> angerChance, soundVolume;
        /// <summary>
        /// Item definitions indexed by GearKind value (0 through 5), filled once by RegisterItems.
        /// A non-null entry at index 0 marks registration as done.
        /// </summary>
        private readonly Item[] definitions = new Item[6];
        /// <summary>
        /// End of Time Stop, measured on the Now clock. The server sets it in Core and in Update;
        /// clients copy it from each snapshot.
        /// </summary>
        internal double freezeUntil;

        /// <summary>
        /// Turns a scrap prop into a serializable Cargo record. A weight that is NaN or infinite
        /// becomes 1; otherwise it is raised to at least 1, so 0.5 becomes 1 and 1.3 stays 1.3.
        /// Battery is -1 when no battery is inserted, so RestoreCargo can skip it. The gift value
        /// and lung power are filled only for those types and stay null otherwise.
        /// </summary>
        private static Cargo CaptureCargo(GrabbableObject prop)
        {
            var item = prop.itemProperties;
            float rawCargoWeight = item.weight;
            return new Cargo
            {
                Item = item.name,
                Prefab = item.spawnPrefab ? item.spawnPrefab.name : "",
                Value = prop.scrapValue,
                Weight = (float.IsNaN(rawCargoWeight) || float.IsInfinity(rawCargoWeight)) ? 1f : Mathf.Max(1f, rawCargoWeight),
                Data = item.saveItemVariable ? prop.GetItemDataToSave() : 0,
                Battery = prop.insertedBattery != null ? Mathf.Clamp01(prop.insertedBattery.charge) : -1f,
                GiftValue = prop is GiftBoxItem && giftValue != null ? (int?)giftValue.GetValue(prop) : null,
                LungPowered = prop is LungProp l ? (bool?)l.isLungPowered : null
            };
        }

        /// <summary>
        /// Applies a Cargo record to a freshly spawned or synced prop. The steps run in order:
        /// saved item data, battery (a charge of exactly 0 builds an empty battery), gift value,
        /// apparatus flags, and scrap value last.
        /// </summary>
        private static void RestoreCargo(GrabbableObject prop, Cargo cargo)
        {
            if (prop.itemProperties.saveItemVariable) prop.LoadItemSaveData(cargo.Data);
            if (cargo.Battery >= 0f) prop.insertedBattery = new Battery(cargo.Battery <= 0f, cargo.Battery);
            if (prop is GiftBoxItem && cargo.GiftValue.HasValue && giftValue != null)
                giftValue.SetValue(prop, cargo.GiftValue.Value);
            if (prop is LungProp lung)
            {
                // Both docked flags are cleared on every restored apparatus; only the powered flag
                // is taken from the record.
                lung.isLungDocked = lung.isLungDockedInElevator = false;
                if (cargo.LungPowered.HasValue) lung.isLungPowered = cargo.LungPowered.Value;
            }
            prop.SetScrapValue(cargo.Value);
        }

        /// <summary>
        /// Looks up the game item by its recorded name, and by prefab name too when one was
        /// recorded. It returns null when nothing matches, and Vault treats that as an unavailable
        /// item.
        /// </summary>
        private Item CargoDefinition(Cargo cargo) => Round.allItemsList.itemsList.FirstOrDefault(i =>
            i && i.spawnPrefab && i.name == cargo.Item &&
            (string.IsNullOrEmpty(cargo.Prefab) || i.spawnPrefab.name == cargo.Prefab));

        /// <summary>
        /// Server entry point for primary and secondary use of field gear. A release only ends a
        /// kit channel and skips the cooldown. The 0.15 s stamp is written before validation, so a
        /// rejected attempt also restarts the cooldown. The held object must match the requested
        /// network id, must not be pocketed, and must be above SuperToken, since tokens go through
        /// Insert instead.
        /// </summary>
        private void UseGear(PlayerControllerB player, ulong objectId, bool secondary, bool release)
        {
            if (release)
            {
                kitChannels.Remove(player.actualClientId);
                return;
            }
            if (lastGearUse.TryGetValue(player.actualClientId, out var last) && Now - last < .15)
                return;
            lastGearUse[player.actualClientId] = Now;
            var prop = player.currentlyHeldObjectServer;
            var item = prop ? prop.GetComponent<NagroItem>() : null;
            if (!item || !prop.IsSpawned || prop.NetworkObjectId != objectId || prop.isPocketed ||
                item.Kind <= GearKind.SuperToken) return;
            // Equipment spawned without a record gets one on first use. The broadcast and ship
            // checkpoint send the new serial to clients and to the ship save.
            if (item.Serial == 0 && RegisterExternalGear(item))
            {
                Broadcast();
                CheckpointShip();
            }
            var g = campaign.Find(item.Serial);
            if (g == null || g.Kind != item.Kind || g.Status == TokenStatus.Consumed || g.Status == TokenStatus.Lost)
            { Notice(player.actualClientId, "This equipment has no valid saved record."); return; }
            switch (g.Kind)
            {
                case GearKind.GravityVault: Vault(player, g, secondary); break;
                case GearKind.FreightRift: Rift(player, g, secondary); break;
                // Kit and core ignore the secondary key; only the primary use does anything.
                case GearKind.LastShiftKit: if (!secondary) BeginKit(player, g); break;
                case GearKind.OvertimeCore: if (!secondary) Core(player, g); break;
            }
        }

        /// <summary>
        /// Vault states: while open, primary packs one aimed scrap, up to six; secondary seals a
        /// non-empty open vault and spends a charge. While sealed, secondary spawns every stored
        /// item and reopens the vault. The sealed state lowers the reported weight through
        /// VaultWeight.
        /// </summary>
        private void Vault(PlayerControllerB player, GearRecord record, bool secondary)
        {
            if (secondary)
            {
                if (record.Open)
                {
                    if (record.Cargo.Count == 0) { Notice(player.actualClientId, "Pack scrap before sealing the vault."); return; }
                    // Sealing with no charges left fails silently.
                    if (record.Charges <= 0) return;
                    if (Change(() => { record.Open = false; record.Charges--; }))
                    { Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Vault sealed. Reduced cargo weight active."); }
                    return;
                }
                // Every stored item is resolved before anything spawns, so a single missing
                // definition leaves the whole cargo untouched.
                var definitions = record.Cargo.Select(CargoDefinition).ToArray();
                if (definitions.Any(d => !d || !d.spawnPrefab))
                { Notice(player.actualClientId, "A stored item is unavailable. Cargo remains secured."); return; }
                var restored = new List<GrabbableObject>();
                try
                {
                    for (int index = 0; index < record.Cargo.Count; index++)
                    {
                        var state = record.Cargo[index];
                        // Items are laid out in rows of three, one metre ahead. For example, index
                        // 0 sits 0.26 m to the left at 0.18 m height, and index 4 sits centred at
                        // 0.30 m (4 % 3 - 1 = 0, 4 / 3 = 1).
                        Vector3 at = player.transform.position + player.transform.forward * 1.0f +
                            player.transform.right * ((index % 3 - 1) * .26f) + Vector3.up * (.18f + index / 3 * .12f);
                        var clone = UnityEngine.Object.Instantiate(definitions[index].spawnPrefab, at,
                            Quaternion.Euler(definitions[index].restingRotation),
                            player.isInHangarShipRoom ? Round.elevatorTransform : null);
                        clone.hideFlags = HideFlags.None;
                        var prop = clone.GetComponent<GrabbableObject>();
                        restored.Add(prop);
                        prop.isInShipRoom = prop.isInElevator = player.isInHangarShipRoom;
                        prop.isInFactory = player.isInsideFactory;
                        RestoreCargo(prop, state);
                        prop.NetworkObject.Spawn(false);
                        // Tracked so the next snapshot carries this item's restored state to the
                        // clients.
                        restoredCargo[prop.NetworkObjectId] = prop;
                    }
                    // The cargo list is cleared only after every clone has spawned. If that save
                    // fails, the campaign is rolled back and each clone is despawned or destroyed,
                    // so the items exist only in the record.
                    if (!Change(() => { record.Cargo.Clear(); record.Open = true; }))
                    { foreach (var prop in restored) if (prop) { if (prop.IsSpawned) prop.NetworkObject.Despawn(true); else UnityEngine.Object.Destroy(prop.gameObject); } return; }
                    Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Cargo unpacked.");
                }
                catch (Exception e)
                {
                    // On an exception the Change above has not run, so the record still holds the
                    // cargo; the partial clones are removed.
                    foreach (var prop in restored) if (prop) { if (prop.IsSpawned) prop.NetworkObject.Despawn(true); else UnityEngine.Object.Destroy(prop.gameObject); }
                    Logger.LogWarning("Could not unpack cargo: " + e);
                    Notice(player.actualClientId, "Unable to unpack this scrap. Cargo remains secured.");
                }
                return;
            }
            // Primary use on a sealed vault only prompts the player to unpack it.
            if (!record.Open) { Notice(player.actualClientId, "Press Q to unpack the sealed vault."); return; }
            if (record.Charges <= 0) { Notice(player.actualClientId, "The vault has no packing cycles left."); return; }
            if (record.Cargo.Count >= 6) { Notice(player.actualClientId, "Vault full. Press Q to seal it."); return; }
            var target = VaultTarget(player);
            if (!target || !target.IsSpawned || target.isHeld || target.isHeldByEnemy || target.isPocketed ||
                !target.itemProperties || !target.itemProperties.isScrap)
            { Notice(player.actualClientId, "Aim at loose scrap within reach."); return; }
            // At the company, items lying on the counter or under the desk's object container are
            // refused.
            var desk = Company ? UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() : null;
            if (desk && (desk.itemsOnCounter.Contains(target) || target.transform.IsChildOf(desk.deskObjectsContainer.transform)))
            { Notice(player.actualClientId, "Items submitted for sale cannot be packed."); return; }
            Cargo packed;
            // State is captured before any mutation, so a failure leaves the scrap in the world.
            try { packed = CaptureCargo(target); }
            catch (Exception e) { Logger.LogWarning("Could not save scrap state: " + e); Notice(player.actualClientId, "Unable to save this scrap's state. The item was not removed."); return; }
            // The record is saved before the despawn. If saving fails, the scrap stays where it
            // is.
            if (!Change(() => record.Cargo.Add(packed))) return;
            target.NetworkObject.Despawn(true);
            Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Packed " + record.Cargo.Count + "/6. Press Q to seal.");
        }

        /// <summary>
        /// Casts a 4 m ray from the camera, colliding with triggers too, and walks the hits nearest
        /// first. It skips the player's own colliders, scan-node triggers, the held object, and
        /// triggers with no grabbable parent. The first remaining hit decides: a solid collider
        /// with no grabbable returns null, so walls block items behind them.
        /// </summary>
        private static GrabbableObject VaultTarget(PlayerControllerB player)
        {
            var camera = player.gameplayCamera.transform;
            var mask = Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Props", "PhysicsObject", "Default");
            foreach (var hit in Physics.RaycastAll(camera.position, camera.forward, 4f, mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                if (hit.collider.isTrigger && hit.collider.GetComponentInParent<ScanNodeProperties>()) continue;
                var value = hit.collider.GetComponentInParent<GrabbableObject>();
                if (value == player.currentlyHeldObjectServer) continue;
                if (hit.collider.isTrigger && !value) continue;
                return value;
            }
            return null;
        }

        /// <summary>
        /// Freight Rift: the first primary use places anchor A. A second placement on the same
        /// level and map seed sets B, spends the card and opens a 90 s link. Secondary clears both
        /// anchors without spending anything.
        /// </summary>
        private void Rift(PlayerControllerB player, GearRecord record, bool secondary)
        {
            if (record.Charges <= 0) return;
            if (secondary)
            {
                if (Change(() => record.A = record.B = null)) Broadcast();
                return;
            }
            // Probes down 3 m from 1.3 m up and 1.2 m ahead of the player. The ground normal's y
            // must be at least 0.65, which rejects slopes steeper than about 49 degrees.
            Vector3 origin = player.transform.position + Vector3.up * 1.3f + player.transform.forward * 1.2f;
            var mask = Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < .65f) { Notice(player.actualClientId, "Find clear, stable ground for the portal."); return; }
            Vector3 feet = hit.point + Vector3.up * .04f;
            bool ship = InShip(feet);
            // Ship anchors are stored in elevator-local space with yaw relative to the elevator,
            // so they follow the ship. Flag bit 1 marks inside the factory and bit 2 marks the
            // ship. Adding 180 degrees turns the anchor to face back toward the player.
            var point = P(ship ? Round.elevatorTransform.InverseTransformPoint(feet) : feet,
                player.transform.eulerAngles.y + 180f - (ship ? Round.elevatorTransform.eulerAngles.y : 0f),
                (player.isInsideFactory ? 1 : 0) | (ship ? 2 : 0));
            point.Level = Round.currentLevelID; point.Seed = Round.randomMapSeed;
            if (!Fits(player, feet)) { Notice(player.actualClientId, "Not enough space for a portal."); return; }
            // Anchor A is replaced whenever it is missing, invalid, or from another level or seed;
            // placing a new A also clears B.
            if (record.A == null || !record.A.Valid || record.A.Level != point.Level || record.A.Seed != point.Seed)
            {
                if (Change(() => { record.A = point; record.B = null; })) { Broadcast(); Notice(player.actualClientId, "First anchor placed. Place the second anywhere on this map."); }
                return;
            }
            // The charge and link are one atomic card mutation. If saving fails we restore
            // the previous complete state and do not consume or spawn the portal.
            if (!Change(() => { record.B = point; record.Charges = 0; record.Status = TokenStatus.Consumed; record.RiftUntil = Now + 90; }))
                return;
            // The card leaves the hand only after the consuming save has succeeded.
            Consume(player, player.currentlyHeldObjectServer);
            Broadcast(); CheckpointShip();
            Notice(player.actualClientId, "Freight Rift active for 90 seconds.");
        }

        /// <summary>
        /// Reads the ship bounds by reflection, accepting either a Collider or a Bounds value.
        /// Anything else, including a missing field, counts as outside the ship.
        /// </summary>
        private static bool InShip(Vector3 point)
        {
            var value = AccessTools.Field(typeof(StartOfRound), "shipInnerRoomBounds")?.GetValue(Round);
            if (value is Collider collider) return collider.bounds.Contains(point);
            if (value is Bounds bounds) return bounds.Contains(point);
            return false;
        }

        /// <summary>
        /// Converts a stored anchor into world space. Ship-flagged points pass through the
        /// elevator's current transform and gain its yaw; other points are used as stored. The
        /// flags are carried into the returned Point.
        /// </summary>
        internal Point Resolve(Point point)
        {
            if (point == null) return null;
            var position = V(point);
            float yaw = point.Yaw;
            if ((point.Flags & 2) != 0 && Round && Round.elevatorTransform)
            {
                position = Round.elevatorTransform.TransformPoint(position);
                yaw += Round.elevatorTransform.eulerAngles.y;
            }
            return P(position, yaw, point.Flags);
        }

        /// <summary>
        /// Tests the player's controller capsule placed at the given feet position. The radius is
        /// shrunk by 0.045 (at least 0.02), and any collider outside the player's own hierarchy
        /// counts as blocking. Example: height 2.5 and radius 0.4 give a half segment of 0.85 and a
        /// test radius of 0.355.
        /// </summary>
        private static bool Fits(PlayerControllerB player, Vector3 feet)
        {
            var controller = player.thisController;
            if (!controller) return false;
            float halfSegment = Mathf.Max(0, controller.height * .5f - controller.radius);
            var center = feet + player.transform.rotation * controller.center;
            var mask = Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
            return !Physics.OverlapCapsule(
                    center + Vector3.up * halfSegment, center - Vector3.up * halfSegment,
                    Mathf.Max(.02f, controller.radius - .045f), mask, QueryTriggerInteraction.Ignore)
                .Any(c => c && !c.transform.IsChildOf(player.transform));
        }

        /// <summary>
        /// Server side of stepping into a portal. The rift must still be active and have both
        /// anchors, side must be 0 or 1, and anchor A must belong to the current map. The player
        /// must stand within 4 m of the entry (squared distance 16) and be outside the 1 s
        /// cooldown. The landing point is 0.8 m in front of the exit along its yaw and must fit the
        /// player.
        /// </summary>
        private void UseGate(PlayerControllerB player, int serial, int side)
        {
            var record = campaign.Find(serial);
            if (record == null || record.Kind != GearKind.FreightRift || record.RiftUntil <= Now ||
                record.A == null || record.B == null || side is < 0 or > 1) return;
            if (record.A.Level != Round.currentLevelID || record.A.Seed != Round.randomMapSeed) return;
            var entry = Resolve(side == 0 ? record.A : record.B);
            var exit = Resolve(side == 0 ? record.B : record.A);
            var landing = V(exit) + Quaternion.Euler(0, exit.Yaw, 0) * Vector3.forward * .8f;
            if ((player.transform.position - V(entry)).sqrMagnitude > 16 ||
                lastTravel.TryGetValue(player.actualClientId, out var last) && Now - last < 1) return;
            if (!Fits(player, landing)) { Notice(player.actualClientId, "The other portal is obstructed."); return; }
            lastTravel[player.actualClientId] = Now;
            // Event applies the travel on the server and sends it to every client, so each machine
            // moves the player itself.
            Event(new NetEvent { Op = "Travel", Player = player.actualClientId, Point = P(landing, exit.Yaw, exit.Flags) });
        }

        /// <summary>
        /// Clears every active rift once the ship is not landed, the timer has run out, or the
        /// level or seed differs from anchor A. A single Save and Broadcast cover all cleared
        /// rifts.
        /// </summary>
        private void UpdateRifts()
        {
            bool changed = false;
            foreach (var item in campaign.Gear)
                if (item.Kind == GearKind.FreightRift && item.RiftUntil > 0 &&
                    (!Landed || item.RiftUntil <= Now || item.A == null ||
                     item.A.Level != Round.currentLevelID || item.A.Seed != Round.randomMapSeed))
                { item.RiftUntil = 0; item.A = item.B = null; changed = true; }
            if (changed) { Save(); Broadcast(); }
        }

        /// <summary>
        /// Runs on both server and clients from the current snapshot. Anchor A is shown whenever it
        /// is valid on this map; anchor B only while Until is still ahead of Now. Views no longer
        /// wanted are disposed, and every remaining view is told to follow its anchor.
        /// </summary>
        private void UpdateGateModels()
        {
            var wanted = new HashSet<string>();
            if (snapshot != null && Landed)
                foreach (var rift in snapshot.Rifts)
                    if (rift.A != null && rift.A.Level == Round.currentLevelID && rift.A.Seed == Round.randomMapSeed)
                        for (int i = 0; i < 2; i++)
                        {
                            var anchor = i == 0 ? rift.A : rift.B;
                            if (anchor == null || !anchor.Valid || i == 1 && rift.Until <= Now) continue;
                            string key = rift.Serial + ":" + i;
                            wanted.Add(key);
                            if (!gates.ContainsKey(key)) gates[key] = new PortalView(this, rift.Serial, i, anchor);
                            gates[key].Anchor = anchor;
                            gates[key].SetLink(rift.B != null, rift.Until);
                        }
            foreach (var key in gates.Keys.Where(k => !wanted.Contains(k)).ToArray())
            { gates[key].Dispose(); gates.Remove(key); }
            foreach (var gate in gates.Values) gate.Follow();
        }

        /// <summary>
        /// Static so that every machine can apply a travel event. It drops any physics parent,
        /// reparents the player under the elevator or the players container, updates the location
        /// flags, and teleports. Yaw is passed relative to the new parent. The held items get the
        /// same factory and elevator flags as the player.
        /// </summary>
        internal static void Travel(PlayerControllerB player, Point point)
        {
            bool inside = (point.Flags & 1) != 0, ship = (point.Flags & 2) != 0;
            player.physicsParent = player.overridePhysicsParent = player.lastSyncedPhysicsParent = null;
            // Physics regions are cleared only on the owning client, where they belong to the
            // local player.
            if (player.IsOwner) Round.CurrentPlayerPhysicsRegions.Clear();
            Transform parent = ship ? Round.elevatorTransform : Round.playersContainer;
            player.transform.SetParent(parent, true);
            player.parentedToElevatorLastFrame = ship;
            player.isInsideFactory = inside;
            player.isInElevator = player.isInHangarShipRoom = ship;
            player.ResetFallGravity();
            player.TeleportPlayer(V(point), true, point.Yaw - parent.eulerAngles.y);
            // The server-side position is refreshed from the body's new local position so the next
            // sync does not pull the player back.
            player.serverPlayerPosition = player.thisPlayerBody.localPosition;
            foreach (var prop in player.ItemSlots)
                if (prop) { prop.isInFactory = inside; player.SetItemInElevator(ship, ship, prop); }
            if (player.ItemOnlySlot) { player.ItemOnlySlot.isInFactory = inside; player.SetItemInElevator(ship, ship, player.ItemOnlySlot); }
        }

        /// <summary>
        /// Time Stop can be used once per DayKey. The freeze end is stored as UTC ticks in the
        /// campaign so that Update can resume it after a reload; freezeUntil itself uses the Now
        /// clock.
        /// </summary>
        private void Core(PlayerControllerB player, GearRecord record)
        {
            if (record.Charges <= 0) return;
            if (Frozen || campaign.CoreDay == DayKey)
                { Notice(player.actualClientId, "Time Stop has already been used on this landing."); return; }
            if (!Change(() => { record.Charges = 0; record.Status = TokenStatus.Consumed; campaign.CoreDay = DayKey;
                // UTC ticks 30 s ahead. Update converts any remainder back to seconds by dividing
                // by 1e7.
                campaign.FreezeUtc = DateTime.UtcNow.AddSeconds(30).Ticks; })) return;
            freezeUntil = Now + 30;
            var origin = player.gameplayCamera.transform.position + player.gameplayCamera.transform.forward;
            Consume(player, player.currentlyHeldObjectServer);
            // Applies the freeze on the server at once instead of waiting for the next Update.
            FreezeController.Tick();
            Event(new NetEvent { Op = "CorePulse", Point = P(origin) });
            Broadcast(); CheckpointShip();
            BroadcastNotice("Time Stop active. The day and all creatures are frozen for 30 seconds.");
        }

        /// <summary>
        /// A body qualifies only when the crewmate is dead, still connected and within 4 m. It must
        /// not be attached to anything (reflected field), carried, or hidden behind room geometry,
        /// and no live enemy of the two named types may be within 2.5 m of it.
        /// </summary>
        private bool CorpseReady(PlayerControllerB player, PlayerControllerB dead)
        {
            if (!dead || !dead.isPlayerDead || !dead.deadBody || !net.ConnectedClients.ContainsKey(dead.actualClientId)) return false;
            var body = dead.deadBody;
            // Retain vanilla's revival distance and the donor and body must not be separated by terrain.
            if ((player.transform.position - body.transform.position).sqrMagnitude > 16) return false;
            if (AccessTools.Field(body.GetType(), "attachedTo")?.GetValue(body) is UnityEngine.Object) return false;
            if (body.grabBodyObject && body.grabBodyObject.isHeld) return false;
            if (Physics.Linecast(player.transform.position + Vector3.up, body.transform.position + Vector3.up * .4f,
                    Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
            return !UnityEngine.Object.FindObjectsOfType<EnemyAI>().Any(e =>
                e && !e.isEnemyDead && (e.GetType().Name == "CadaverBloomAI" || e.GetType().Name == "AssimilatedEmployee") &&
                Vector3.Distance(e.transform.position, body.transform.position) < 2.5f);
        }

        /// <summary>
        /// Starts a revival on the nearest qualifying body. No charge is spent here;
        /// UpdateKitChannels spends it after five seconds of holding.
        /// </summary>
        private void BeginKit(PlayerControllerB player, GearRecord record)
        {
            if (record.Charges <= 0) return;
            var target = Round.allPlayerScripts
                .Where(p => CorpseReady(player, p)).OrderBy(p => Vector3.Distance(p.deadBody.transform.position, player.transform.position)).FirstOrDefault();
            if (!target) { Notice(player.actualClientId, "Hold use near an available crewmate's body."); return; }
            kitChannels[player.actualClientId] = new KitChannel
            {
                Item = record.Serial,
                Target = target.actualClientId,
                Since = Now
            };
            Notice(player.actualClientId, "Charging Last Shift Kit. Keep holding use for five seconds.");
        }

        /// <summary>
        /// Server tick that checks every kit channel. A channel is dropped when the reviver dies,
        /// enters a blocking state, switches items, or the body stops qualifying. After five
        /// seconds it is removed and then completed, provided the record still has a charge and the
        /// floor spot fits the revived player.
        /// </summary>
        private void UpdateKitChannels()
        {
            if (!Landed) { kitChannels.Clear(); return; }
            foreach (var pair in kitChannels.ToArray())
            {
                var player = Player(pair.Key);
                var target = Player(pair.Value.Target, true);
                var held = player?.currentlyHeldObjectServer?.GetComponent<NagroItem>();
                if (!player || player.isPlayerDead || player.inTerminalMenu || player.inVehicleAnimation ||
                    player.isClimbingLadder || player.inSpecialInteractAnimation || !held ||
                    held.Serial != pair.Value.Item || !CorpseReady(player, target))
                { kitChannels.Remove(pair.Key); continue; }
                // Example: a channel started at Now = 100.0 keeps waiting on the 104.9 tick and
                // completes on the 105.1 tick.
                if (Now - pair.Value.Since < 5) continue;
                var record = campaign.Find(held.Serial);
                kitChannels.Remove(pair.Key);
                if (record == null || record.Charges <= 0) continue;
                var position = target.deadBody.transform.position;
                // The revive spot is snapped to floor found within 3 m below, lifted 0.05 m;
                // without a hit the body position is used.
                if (Physics.Raycast(position + Vector3.up, Vector3.down, out var floor, 3,
                        Round.collidersAndRoomMaskAndDefault)) position = floor.point + Vector3.up * .05f;
                if (!Fits(target, position)) { Notice(pair.Key, "No safe space to revive this crewmate."); continue; }
                if (Change(() => { record.Charges = 0; record.Status = TokenStatus.Consumed; }))
                {
                    Consume(player, player.currentlyHeldObjectServer);
                    // The revived player faces the reviver's yaw. The inside flag is copied from
                    // the reviver, and the ship flag comes from the revive position.
                    Event(new NetEvent { Op = "Revive", Player = target.actualClientId, Point = P(position, player.transform.eulerAngles.y,
                        (player.isInsideFactory ? 1 : 0) | (InShip(position) ? 2 : 0)) });
                    Broadcast(); CheckpointShip();
                }
            }
        }

        /// <summary>
        /// Applied on every machine through the Revive event. It returns at once if the player is
        /// already alive. Otherwise it clears the death, animation, hazard and input state, sets
        /// health to 40 and carry weight to 1, moves the player with Travel, and removes the
        /// corpse. The despawn of the body's grab object happens only where that object is
        /// server-owned.
        /// </summary>
        private static void Revive(PlayerControllerB player, Point point)
        {
            if (!player.isPlayerDead) return;
            var corpse = player.deadBody;
            player.ResetPlayerBloodObjects(true);
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.enemyWaitingForBodyRagdoll = null;
            player.setPositionOfDeadPlayer = player.isClimbingLadder = player.clampLooking = player.inVehicleAnimation = false;
            player.overridePoisonValue = player.disableMoveInput = player.disableLookInput = player.disableInteract = false;
            player.thisController.enabled = true;
            player.health = 40;
            player.hasBeenCriticallyInjured = player.criticallyInjured = player.bleedingHeavily = player.isSinking = player.isUnderwater = false;
            player.sinkingValue = 0;
            player.activatingItem = player.twoHanded = player.inShockingMinigame = false;
            player.inSpecialInteractAnimation = player.freeRotationInInteractAnimation = player.disableSyncInAnimation = false;
            player.inAnimationWithEnemy = null;
            player.voiceMuffledByEnemy = false;
            player.holdingWalkieTalkie = player.speakingToWalkieTalkie = false;
            player.externalForceAutoFade = Vector3.zero;
            player.carryWeight = 1;
            player.overrideGameOverSpectatePivot = null;
            player.parentedToElevatorLastFrame = false;
            player.statusEffectAudio.Stop();
            player.DisableJetpackControlsLocally();
            player.DisablePlayerModel(player.gameObject, true, true);
            player.helmetLight.enabled = false;
            player.mapRadarDotAnimator.SetBool("dead", false);
            player.playerBodyAnimator.SetBool("Limp", false);
            player.Crouch(false);
            Travel(player, point);
            if (corpse)
            {
                if (corpse.grabBodyObject && corpse.grabBodyObject.IsServer && corpse.grabBodyObject.IsSpawned)
                    corpse.grabBodyObject.NetworkObject.Despawn(true);
                UnityEngine.Object.Destroy(corpse.gameObject);
            }
            player.deadBody = null;
            // Living players are recounted from the controlled, non-dead scripts rather than
            // incremented.
            Round.livingPlayers = Round.allPlayerScripts.Count(p => p && p.isPlayerControlled && !p.isPlayerDead);
            Round.allPlayersDead = false;
            // Spectator and HUD state exist only on the revived player's own client.
            if (player.IsOwner)
            {
                player.hasBegunSpectating = false;
                player.spectatedPlayerScript = null;
                player.hinderedMultiplier = 1;
                player.isMovementHindered = 0;
                player.sourcesCausingSinking = 0;
                HUDManager.Instance.RemoveSpectateUI();
                HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
                HUDManager.Instance.UpdateHealthUI(40, false);
                HUDManager.Instance.SetCracksOnVisor(40);
                HUDManager.Instance.cadaverFilter = 0;
                HUDManager.Instance.audioListenerLowPass.enabled = false;
                Round.SetSpectateCameraToGameOverMode(false, player);
            }
            AccessTools.Method(typeof(StartOfRound), "UpdatePlayerVoiceEffects")?.Invoke(Round, null);
        }

        /// <summary>
        /// Puts back every collider layer that UpdateCounterPickup changed, skipping destroyed
        /// objects.
        /// </summary>
        private void RestoreCounterLayers()
        {
            foreach (var pair in counterLayers)
                if (pair.Key) pair.Key.layer = pair.Value;
            counterLayers.Clear();
        }

        /// <summary>
        /// Local-client helper for grabbing tokens off the sale counter. The layers are always
        /// restored first. Then, when an empty-handed player at the landed company is near a token,
        /// a grab-range ray ignores the desk's colliders and scan nodes. If the first hit is a
        /// token lying loose, the desk colliders are moved to layer 2 so the vanilla grab ray
        /// passes through to it.
        /// </summary>
        private void UpdateCounterPickup()
        {
            RestoreCounterLayers();
            var player = Local;
            if (!player || player.isPlayerDead || (bool)player.currentlyHeldObjectServer ||
                !Company || !Landed || snapshot == null || net == null || net.SpawnManager == null)
                return;
            var camera = player.gameplayCamera.transform;
            // Only token kinds (at or below SuperToken) within grab distance plus 0.5 m enable the
            // check.
            bool pointingAtGear = snapshot.Gear.Any(g =>
                g.Kind <= (int)GearKind.SuperToken && net.SpawnManager.SpawnedObjects.TryGetValue(g.Object, out var obj) &&
                obj && Vector3.Distance(camera.position, obj.transform.position) < player.grabDistance + .5f);
            if (!pointingAtGear) return;
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (!desk || !desk.triggerScript) return;
            var deskColliders = desk.triggerScript.GetComponentsInChildren<Collider>().Concat(new[] { desk.triggerCollider }).ToArray();
            // The mask is the listed layer bits plus the room mask. Triggers are included, so desk
            // triggers have to be filtered out explicitly.
            var hit = Physics.RaycastAll(camera.position, camera.forward, player.grabDistance,
                    1 << 30 | 1 << 9 | 1 << 8 | 1 << 6 | Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).FirstOrDefault(h =>
                    !deskColliders.Contains(h.collider) && !h.collider.GetComponent<ScanNodeProperties>());
            var gear = hit.collider ? hit.collider.GetComponent<NagroItem>() : null;
            if (!gear || gear.Kind > GearKind.SuperToken || !gear.Prop || gear.Prop.isHeld) return;
            foreach (var collider in deskColliders)
            {
                if (!collider || counterLayers.ContainsKey(collider.gameObject)) continue;
                counterLayers.Add(collider.gameObject, collider.gameObject.layer);
                collider.gameObject.layer = 2; // Ignore Raycast
            }
        }

        /// <summary>
        /// Creates the six item definitions once; later calls return at index 0. Each one clones
        /// the vanilla MetalSheet prefab and its Item, strips scrap and battery settings, adds a
        /// NagroItem with the kind, builds the model and icon, and registers the result with
        /// LethalLib. It throws if the template is missing.
        /// </summary>
        internal void RegisterItems()
        {
            if (definitions[0]) return;
            FreezeController.Install(harmony);
            var template = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(x => x &&
                x.name == "MetalSheet" && x.spawnPrefab && x.spawnPrefab.GetComponent<PhysicsProp>());
            if (!template) throw new InvalidOperationException("Vanilla PhysicsProp template is missing.");
            for (int raw = 0; raw < definitions.Length; raw++)
            {
                var kind = (GearKind)raw;
                string id = "Nagrodomad" + kind;
                var prefab = NetworkPrefabs.CloneNetworkPrefab(template.spawnPrefab, id);
                prefab.hideFlags = HideFlags.None;
                prefab.transform.localScale = Vector3.one;
                Item item = Instantiate(template);
                item.name = id;
                item.itemName = Rules.GearNames[raw];
                item.spawnPrefab = prefab;
                // Item ids run from 62000 to 62005 in GearKind order.
                item.itemId = 62000 + raw;
                item.isScrap = false;
                item.creditsWorth = item.minValue = item.maxValue = 0;
                item.requiresBattery = false;
                item.itemIsTrigger = false;
                item.automaticallySetUsingPower = kind == GearKind.LastShiftKit;
                // Carry cost counts weight minus 1, so a vault adds 0.1 and every other item
                // 0.005.
                item.weight = kind == GearKind.GravityVault ? 1.1f : 1.005f;
                item.twoHanded = item.twoHandedAnimation = false;
                item.disallowUtilitySlot = true; // Prevents vanilla Utility-slot placement.
                item.itemSpawnsOnGround = true;
                item.canBeGrabbedBeforeGameStart = true;
                item.usableInSpecialAnimations = false;
                item.holdButtonUse = kind == GearKind.LastShiftKit;
                item.syncUseFunction = false;
                item.syncInteractLRFunction = false;
                // Makes the save patches below store and load each item's serial.
                item.saveItemVariable = true;
                item.meshVariants = Array.Empty<Mesh>();
                item.materialVariants = Array.Empty<Material>();
                item.positionOffset = new Vector3(.02f, -.02f, .07f);
                item.rotationOffset = new Vector3(0, 0, 0);
                item.toolTips = kind <= GearKind.SuperToken ? new[] { "Insert into Prize-O-Matic : [E]" } : kind switch
                {
                    GearKind.LastShiftKit => new[] { "Revive crewmate : [Hold LMB]" },
                    GearKind.FreightRift => new[] { "Place portal anchor : [LMB]", "Clear first anchor : [Q]" },
                    GearKind.GravityVault => new[] { "Pack scrap : [LMB]", "Seal / unpack : [Q]" },
                    _ => new[] { "Stop time for 30 seconds : [LMB]" }
                };
                var grab = prefab.GetComponent<GrabbableObject>();
                grab.itemProperties = item; grab.grabbable = true; grab.useCooldown = .2f;
                prefab.tag = "PhysicsProp";
                var script = prefab.AddComponent<NagroItem>(); script.Kind = kind; script.Weight = item.weight;
                Models.BuildItem(prefab, kind, item);
                // Icon files are RewardToken-Icon.png for kind 0, SuperToken-Icon.png for kind 1,
                // and the kind name plus -Icon.png for the rest.
                var texture = Models.Texture(raw < 2 ? (raw == 0 ? "RewardToken" : "SuperToken") + "-Icon.png" : kind + "-Icon.png");
                item.itemIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                Items.RegisterItem(item);
                definitions[raw] = item;
                Logger.LogInfo("Registered " + item.itemName);
            }
        }

        /// <summary>
        /// Spawns the object for a record. A company reward uses the game item found by its
        /// External name; other kinds use the registered definition. The scrap value is forced to
        /// 0, a required battery starts full, and the object is entered in live under the serial.
        /// It throws when no definition is found.
        /// </summary>
        internal GrabbableObject Spawn(GearRecord record, Vector3 position, bool ship, bool inside)
        {
            var item = record.Kind == GearKind.CompanyReward ? CompanyItem(record.External) : definitions[(int)record.Kind];
            if (!item || !item.spawnPrefab) throw new InvalidOperationException("Reward definition unavailable.");
            var clone = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.Euler(item.restingRotation),
                ship ? Round.elevatorTransform : null);
            clone.hideFlags = HideFlags.None;
            var prop = clone.GetComponent<GrabbableObject>();
            var script = clone.GetComponent<NagroItem>();
            if (script) script.Serial = record.Serial;
            prop.isInShipRoom = prop.isInElevator = ship; prop.isInFactory = inside;
            prop.SetScrapValue(0);
            if (item.requiresBattery) prop.insertedBattery = new Battery(false, 1f);
            prop.NetworkObject.Spawn(false);
            live[record.Serial] = prop;
            return prop;
        }

        /// <summary>
        /// Gives a record to mod gear spawned without one. Only kinds from GravityVault to
        /// LastShiftKit in enum order qualify, and the prop must use the registered prefab. The new
        /// record starts claimed.
        /// </summary>
        private bool RegisterExternalGear(NagroItem item)
        {
            if (!item || item.Serial != 0 || item.Kind < GearKind.GravityVault || item.Kind > GearKind.LastShiftKit ||
                !item.Prop || !item.Prop.IsSpawned || !definitions[(int)item.Kind] || !item.Prop.itemProperties ||
                item.Prop.itemProperties.spawnPrefab != definitions[(int)item.Kind].spawnPrefab) return false;
            GearRecord record = null;
            // The record is assigned inside the lambda. After a failed save the rolled-back
            // campaign no longer holds it, so false is returned before the serial is copied.
            if (!Change(() => { record = campaign.Add(item.Kind); record.Claimed = true; })) return false;
            item.Serial = record.Serial;
            live[record.Serial] = item.Prop;
            Logger.LogInfo("Registered externally spawned equipment: " + item.Kind + ", serial " + item.Serial);
            return true;
        }

        /// <summary>
        /// Matches display name only on prefabs whose name starts with the "Galtavo" prefix.
        /// </summary>
        private Item CompanyItem(string name) => Round?.allItemsList?.itemsList.FirstOrDefault(i =>
            i && i.itemName == name && i.spawnPrefab && i.spawnPrefab.name.StartsWith("Galtavo", StringComparison.Ordinal));

        /// <summary>
        /// Removes a used item from the holder everywhere. The item's slot index is required
        /// (otherwise it throws), and the event carries slot, object id and the carry weight
        /// computed now. Clients receive the event first; the local removal follows.
        /// </summary>
        internal void Consume(PlayerControllerB player, GrabbableObject prop)
        {
            int slot = Array.IndexOf(player.ItemSlots, prop);
            if (slot < 0) throw new InvalidOperationException("Reward item is not in the player's inventory.");
            var value = new NetEvent { Op = "Consume", Player = player.actualClientId, Object = prop.NetworkObjectId,
                Slot = slot, Weight = CarryWeight(prop) };
            SendEvent(value);
            RemoveFromHands(player, value);
        }

        /// <summary>
        /// Shared by the server and the event handler. It ignores a slot out of range or a slot
        /// holding a different object; an empty slot is still cleared. Carry weight loses weight
        /// minus 1, clamped to 1..10; for example, 1.3 with a 1.1 vault becomes 1.2.
        /// </summary>
        private static void RemoveFromHands(PlayerControllerB player, NetEvent value)
        {
            if (player.ItemSlots == null || value.Slot < 0 || value.Slot >= player.ItemSlots.Length) return;
            var prop = player.ItemSlots[value.Slot];
            if (prop && prop.NetworkObjectId != value.Object) return;
            // Release the vanilla animator/item state before the item is removed.
            // Clearing the ItemSlots entry directly leaves the full-body hold animation active,
            // and the next grab or scrap sale then resumes that stale animation.
            if (player.currentItemSlot == value.Slot)
            {
                player.isHoldingObject = false;
                player.twoHanded = false;
                player.activatingItem = false;
                if (prop && player.IsOwner)
                {
                    // Remove the carried model immediately on the owner.
                    prop.DiscardItemOnClient();
                }
                player.currentlyHeldObjectServer = null;
                if (player.playerBodyAnimator)
                {
                    player.playerBodyAnimator.SetBool("cancelHolding", true);
                    player.playerBodyAnimator.SetTrigger("Throw");
                }
                if (player.IsOwner && HUDManager.Instance)
                {
                    HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                    HUDManager.Instance.ClearControlTips();
                }
            }
            player.ItemSlots[value.Slot] = null;
            player.carryWeight = Mathf.Clamp(player.carryWeight - (value.Weight - 1), 1, 10);
            if (player.IsOwner && HUDManager.Instance) HUDManager.Instance.itemSlotIcons[value.Slot].enabled = false;
            // Only the server despawns the network object; clients merely clear the slot.
            if (prop && prop.IsServer && prop.IsSpawned) prop.NetworkObject.Despawn(true);
        }

        /// <summary>
        /// Forces the game's ship-item save through reflection. Every object not in the ship room,
        /// and not held by someone inside it, is flagged deactivated for the duration of the call.
        /// The finally block unflags exactly the objects flagged here, even when the save throws.
        /// </summary>
        internal void CheckpointShip()
        {
            if (!Server || !GameNetworkManager.Instance || !Round) return;
            var hidden = new List<GrabbableObject>();
            try
            {
                foreach (var prop in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    if (!(prop.isInShipRoom || prop.playerHeldBy && prop.playerHeldBy.isInHangarShipRoom) && !prop.deactivated)
                    { prop.deactivated = true; hidden.Add(prop); }
                AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip").Invoke(GameNetworkManager.Instance, null);
            }
            finally
            {
                foreach (var prop in hidden) if (prop) prop.deactivated = false;
            }
        }

        /// <summary>
        /// Replaces itemProperties.weight in the patched player methods. A vault reports its
        /// snapshot weight, at least 1.1. Other items use the outside CarryWeight method when one
        /// was found, and the item's own weight otherwise.
        /// </summary>
        internal static float CarryWeight(GrabbableObject prop)
        {
            if (!prop) return 1;
            var gear = prop.GetComponent<NagroItem>();
            if (gear && gear.Kind == GearKind.GravityVault) return Mathf.Max(1.1f, gear.Weight);
            if (companyWeight == null)
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("PrzedmiotyKompanii.CompanyItemsPlugin", false)).FirstOrDefault(t => t != null);
                var method = type == null ? null : AccessTools.Method(type, "CarryWeight");
                if (method != null) companyWeight = (Func<GrabbableObject, float>)Delegate.CreateDelegate(typeof(Func<GrabbableObject, float>), method);
            }
            return companyWeight == null ? prop.itemProperties.weight : companyWeight(prop);
        }

        /// <summary>
        /// Example: cargo weights 1.4 and 1.2 add 0.6. An open vault then weighs 1.7; a sealed one
        /// weighs 1.1 + 0.15 = 1.25.
        /// </summary>
        private static float VaultWeight(GearRecord record)
            => record.Kind != GearKind.GravityVault ? 1.005f :
                1.1f + record.Cargo.Sum(c => Mathf.Max(0, c.Weight - 1)) * (record.Open ? 1 : .25f);

        /// <summary>
        /// Registers handlers for the local role only. The server never registers the state or
        /// event handlers.
        /// </summary>
        private void Bind()
        {
            messages = net.CustomMessagingManager;
            if (Server) messages.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
            else
            {
                messages.RegisterNamedMessageHandler(StateMessage, ReceiveState);
                messages.RegisterNamedMessageHandler(EventMessage, ReceiveEvent);
            }
        }

        /// <summary>
        /// Clears the effects, cargo maps and counter layers even when no messaging is bound. All
        /// three names are unregistered whichever role was bound.
        /// </summary>
        private void Unbind()
        {
            GearEffects.Clear();
            restoredCargo.Clear(); cargoMetadata.Clear();
            RestoreCounterLayers();
            if (messages == null) return;
            messages.UnregisterNamedMessageHandler(RequestMessage);
            messages.UnregisterNamedMessageHandler(StateMessage);
            messages.UnregisterNamedMessageHandler(EventMessage);
            messages = null; lastRequest.Clear(); holds.Clear(); leverHolds.Clear();
        }

        /// <summary>
        /// Strings are written with two bytes per character plus a small header. The buffer bound
        /// is therefore max * 2 + 16 bytes (2064 for max 1024), with a minimum of 4. The decoded
        /// string must also be at most max characters, and any read failure returns null.
        /// </summary>
        private static string Read(FastBufferReader reader, int max)
        {
            if (reader.Length < 4 || reader.Length > max * 2 + 16) return null;
            try { reader.ReadValueSafe(out string value, false); return value != null && value.Length <= max ? value : null; }
            catch { return null; }
        }

        /// <summary>
        /// Serializes with JsonSettings and drops any payload longer than 60000 characters. The
        /// value goes to one target, or to every connected client other than the local one, over a
        /// reliable, fragmented, sequenced channel.
        /// </summary>
        private void Packet(string name, object value, ulong? target = null)
        {
            if (messages == null || !net || !net.IsListening) return;
            string json = JsonConvert.SerializeObject(value, JsonSettings);
            if (json.Length > 60000) { Logger.LogError("Reward network snapshot exceeded its limit."); return; }
            // The temporary native buffer is sized to match Read's bound and is disposed when the
            // method ends.
            using var writer = new FastBufferWriter(json.Length * 2 + 16, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(json, false);
            if (target.HasValue) messages.SendNamedMessage(name, target.Value, writer, NetworkDelivery.ReliableFragmentedSequenced);
            else foreach (ulong client in net.ConnectedClientsIds)
                    if (client != net.LocalClientId) messages.SendNamedMessage(name, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// On the host the request is handled directly under the host's own client id, with no
        /// network round trip.
        /// </summary>
        internal void Send(Request request)
        {
            if (Server) HandleRequest(net.LocalClientId, request);
            else Packet(RequestMessage, request, NetworkManager.ServerClientId);
        }

        /// <summary>
        /// Accepts requests only from connected clients, up to 1024 characters, with Protocol 1.
        /// </summary>
        private void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            if (!Server || !net.ConnectedClients.ContainsKey(sender)) return;
            string json = Read(reader, 1024); if (json == null) return;
            try { var request = JsonConvert.DeserializeObject<Request>(json, JsonSettings); if (request != null && request.Protocol == 1) HandleRequest(sender, request); }
            catch (Exception e) { Logger.LogWarning("Rejected malformed request: " + e.Message); }
        }

        /// <summary>
        /// Central request dispatcher. The hello and hold-cancel ops work before the campaign is
        /// ready; everything else needs Ready and a living, unoccupied, landed player. Gate and
        /// gear ops then run anywhere. Machine ops need the company, a built world, and a position
        /// within 4 m of the lever or the interaction point.
        /// </summary>
        internal void HandleRequest(ulong sender, Request request)
        {
            if (!Server || request == null || request.Protocol != 1 || !net.ConnectedClients.ContainsKey(sender)) return;
            if (request.Op == "hello")
            {
                if (lastRequest.TryGetValue(sender, out var before) && Now - before < .5) return;
                lastRequest[sender] = Now;
                if (Guid.TryParseExact(request.Identity, "N", out Guid parsed))
                {
                    string id = parsed.ToString("N");
                    // A GUID is accepted only if no other connected client already holds it.
                    if (!identities.Any(p => p.Key != sender && p.Value == id && net.ConnectedClients.ContainsKey(p.Key))) identities[sender] = id;
                }
                if (Ready()) Broadcast(sender);
                return;
            }
            if (request.Op == "hold-cancel") { holds.Remove(sender); leverHolds.Remove(sender); return; }
            if (!Ready()) return;
            var player = Player(sender);
            if (!player || player.isPlayerDead || player.inTerminalMenu || player.inVehicleAnimation || player.isClimbingLadder || player.inSpecialInteractAnimation || !Landed) return;
            if (request.Op == "gate") { UseGate(player, request.Serial, request.Side); return; }
            if (request.Op == "secondary") { UseGear(player, request.Object, true, false); return; }
            if (request.Op == "gear") { UseGear(player, request.Object, false, request.Release); return; }
            if (world == null || !Company) return;
            bool leverOperation = request.Op == "lever-hold" || request.Op == "pull";
            if ((player.transform.position - (leverOperation ? world.LeverPoint : world.InteractionPoint)).sqrMagnitude > 16) return;
            if (request.Op == "lever-hold")
            {
                // A lever hold is accepted only while a draw waits for the lever, and it cancels
                // any pending insert hold.
                if (campaign.Draw == null || !campaign.Draw.AwaitingLever) return;
                holds.Remove(sender);
                leverHolds[sender] = Now;
                return;
            }
            if (request.Op == "pull")
            {
                // Example: after a lever hold at Now = 10.0, a pull at 10.3 is ignored and a pull
                // at 10.5 goes through.
                if (!leverHolds.TryGetValue(sender, out var started) ||
                    Now - started < .45 || Now - started > 20) return;
                leverHolds.Remove(sender);
                PullLever(player);
                return;
            }
            // An insert hold starts only when no draw exists, and it cancels any lever hold.
            if (request.Op == "hold") { if (campaign.Draw == null) { leverHolds.Remove(sender); holds[sender] = Now; } return; }
            // Insert needs the hold to have lasted between 0.65 and 20 s, and the hold is consumed
            // whether or not Insert succeeds.
            if (request.Op == "insert" && holds.TryGetValue(sender, out var since) && Now - since >= .65 && Now - since <= 20)
            { holds.Remove(sender); Insert(player, request.Object); }
        }

        /// <summary>
        /// Builds the state sent to clients. Gear entries come from spawned live objects that have
        /// a record, capped at 256. Rifts are listed while anchor A is valid and the rift is either
        /// unlinked or still active. Restored scrap is captured afresh, and despawned entries are
        /// dropped from restoredCargo.
        /// </summary>
        private Snapshot MakeSnapshot()
        {
            var value = new Snapshot { Campaign = campaign.Id, Revision = ++revision,
                Company = world != null && Company && Landed, Machine = world != null ? P(world.Position, world.Yaw) : null,
                Draw = campaign.Draw, FreezeUntil = freezeUntil, Day = DayKey };
            foreach (var pair in live.ToArray())
                if (pair.Value && pair.Value.IsSpawned)
                {
                    var g = campaign.Find(pair.Key);
                    if (g != null) value.Gear.Add(new GearState { Object = pair.Value.NetworkObjectId, Serial = pair.Key, Kind = (int)g.Kind, Weight = VaultWeight(g),
                        Ship = pair.Value.isInShipRoom, Elevator = pair.Value.isInElevator, Inside = pair.Value.isInFactory });
                    if (value.Gear.Count >= 256) break;
                }
            foreach (var rift in campaign.Gear.Where(g => g.Kind == GearKind.FreightRift && g.A != null))
                if (rift.A.Valid && (rift.B == null || rift.RiftUntil > Now))
                    value.Rifts.Add(new RiftState { Serial = rift.Serial, A = rift.A, B = rift.B, Until = rift.RiftUntil });
            foreach (var pair in restoredCargo.ToArray())
                if (pair.Value && pair.Value.IsSpawned)
                {
                    try { value.Values.Add(new ValueState { Object = pair.Key, Value = pair.Value.scrapValue, State = CaptureCargo(pair.Value) }); }
                    catch (Exception e) { Logger.LogWarning("Could not synchronize unpacked scrap: " + e.Message); }
                }
                else restoredCargo.Remove(pair.Key);
            return value;
        }

        /// <summary>
        /// Server only. The new snapshot is stored locally as well as sent, so the host's own gate
        /// views and metadata use the same data as the clients.
        /// </summary>
        internal void Broadcast(ulong? target = null)
        {
            if (!Server || campaign == null) return;
            snapshot = MakeSnapshot();
            Packet(StateMessage, snapshot, target);
            UpdateGateModels();
        }

        /// <summary>
        /// Accepts state only from the server, up to 60000 characters. It rejects wrong protocol,
        /// oversized lists, gear with a serial below 1 or a kind outside 0..6, and non-finite
        /// machine points. For the same campaign id the revision must rise; a snapshot from a
        /// different campaign id is taken whatever its revision.
        /// </summary>
        private void ReceiveState(ulong sender, FastBufferReader reader)
        {
            if (Server || sender != NetworkManager.ServerClientId) return;
            string json = Read(reader, 60000); if (json == null) return;
            try
            {
                var incoming = JsonConvert.DeserializeObject<Snapshot>(json, JsonSettings);
                if (incoming == null || incoming.Protocol != 1 || incoming.Gear == null || incoming.Gear.Count > 256 ||
                    incoming.Rifts == null || incoming.Rifts.Count > 64 || incoming.Values == null || incoming.Values.Count > 256 ||
                    (snapshot != null && snapshot.Campaign == incoming.Campaign && incoming.Revision <= snapshot.Revision)) return;
                if (incoming.Machine != null && !Finite(incoming.Machine)) return;
                if (incoming.Gear.Any(g => g == null || g.Serial < 1 || g.Kind < 0 || g.Kind > 6)) return;
                snapshot = incoming; freezeUntil = incoming.FreezeUntil;
                // A client builds its machine model only while it is itself landed at the company;
                // it is disposed when the server reports no company.
                if (incoming.Company && Company && Landed && incoming.Machine != null && world == null) world = new MachineWorld(this, incoming.Machine);
                if (!incoming.Company && world != null) { world.Dispose(); world = null; }
                ApplyMetadata();
                UpdateGateModels();
            }
            catch (Exception e) { Logger.LogWarning("Rejected invalid reward state: " + e.Message); }
        }

        /// <summary>
        /// Runs every Update on both roles. On clients, cargo state is restored once per prop
        /// instance, and scrap values, together with location flags for gear not held, follow the
        /// snapshot. Gear scrap value is kept at 0. A held vault's holder has the weight difference
        /// applied, so a carry weight of 1.3 with a script weight of 1.1 becomes 1.9 when the
        /// snapshot says 1.7.
        /// </summary>
        private void ApplyMetadata()
        {
            if (snapshot == null || net == null || net.SpawnManager == null) return;
            foreach (var value in snapshot.Values)
                if (net.SpawnManager.SpawnedObjects.TryGetValue(value.Object, out var network))
                {
                    var prop = network.GetComponent<GrabbableObject>();
                    if (prop) prop.gameObject.hideFlags = HideFlags.None;
                    if (!Server && prop && value.State != null && (!cargoMetadata.TryGetValue(value.Object, out var applied) || applied != prop))
                    {
                        try { RestoreCargo(prop, value.State); cargoMetadata[value.Object] = prop; }
                        catch (Exception e) { Logger.LogWarning("Could not restore scrap state: " + e.Message); }
                    }
                    if (!Server && prop && prop.scrapValue != value.Value) prop.SetScrapValue(value.Value);
                }
            foreach (var gear in snapshot.Gear)
                if (net.SpawnManager.SpawnedObjects.TryGetValue(gear.Object, out var netObj))
                {
                    var prop = netObj.GetComponent<GrabbableObject>();
                    if (prop)
                    {
                        prop.gameObject.hideFlags = HideFlags.None;
                        if (!Server && !prop.isHeld) { prop.isInShipRoom = gear.Ship; prop.isInElevator = gear.Elevator; prop.isInFactory = gear.Inside; }
                        if (prop.scrapValue != 0) prop.SetScrapValue(0);
                        var script = prop.GetComponent<NagroItem>();
                        if (script) { if (script.Kind == GearKind.GravityVault && prop.isHeld && prop.playerHeldBy) prop.playerHeldBy.carryWeight = Mathf.Clamp(prop.playerHeldBy.carryWeight + gear.Weight - script.Weight, 1, 10); script.Serial = gear.Serial; script.Weight = gear.Weight; }
                    }
                }
        }

        private void SendEvent(NetEvent value, ulong? target = null) => Packet(EventMessage, value, target);
        /// <summary>
        /// The server applies the event first and then relays it, so host and clients run the same
        /// handler.
        /// </summary>
        private void Event(NetEvent value) { ApplyEvent(value); SendEvent(value); }

        /// <summary>
        /// Accepts events only from the server, up to 2048 characters, with Protocol 1.
        /// </summary>
        private void ReceiveEvent(ulong sender, FastBufferReader reader)
        {
            if (Server || sender != NetworkManager.ServerClientId) return;
            string json = Read(reader, 2048); if (json == null) return;
            try { var value = JsonConvert.DeserializeObject<NetEvent>(json, JsonSettings); if (value != null && value.Protocol == 1) ApplyEvent(value); }
            catch (Exception e) { Logger.LogWarning("Rejected reward event: " + e.Message); }
        }

        /// <summary>
        /// A Notice shows when it targets everyone (ulong.MaxValue) or this client. CorePulse plays
        /// an effect at a finite point. The remaining ops need the player script, dead or alive,
        /// and any point must be finite.
        /// </summary>
        private void ApplyEvent(NetEvent value)
        {
            if (value.Op == "Notice")
            {
                if (value.Player == ulong.MaxValue || net && value.Player == net.LocalClientId)
                    (HUDManager.Instance ?? UnityEngine.Object.FindObjectOfType<HUDManager>())?
                        .DisplayTip("Prize-O-Matic", value.Text);
                return;
            }
            if (value.Op == "CorePulse" && value.Point != null && Finite(value.Point))
            {
                GearEffects.CorePulse(V(value.Point), SoundVolume);
                return;
            }
            var player = Player(value.Player, true);
            if (!player) return;
            if (value.Op == "Consume") RemoveFromHands(player, value);
            else if (value.Op == "Travel" && value.Point != null && Finite(value.Point)) Travel(player, value.Point);
            else if (value.Op == "Revive" && value.Point != null && Finite(value.Point)) Revive(player, value.Point);
        }

        /// <summary>
        /// Each coordinate must be a real number with an absolute value below 100000.
        /// </summary>
        private static bool Finite(Point p) => p != null && !float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsNaN(p.Z) &&
            !float.IsInfinity(p.X) && !float.IsInfinity(p.Y) && !float.IsInfinity(p.Z) &&
            Math.Abs(p.X) < 100000f && Math.Abs(p.Y) < 100000f && Math.Abs(p.Z) < 100000f;
        internal static PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        internal static StartOfRound Round => StartOfRound.Instance;
        /// <summary>
        /// While networked, every machine uses the server clock, so timestamps in snapshots and
        /// records compare across machines. Offline it falls back to unscaled time.
        /// </summary>
        internal double Now => net && net.IsListening ? net.ServerTime.Time : Time.unscaledTime;
        internal bool Server => net && net.IsListening && net.IsServer;
        internal bool Company => Round && Round.currentLevel && Round.currentLevel.sceneName == "CompanyBuilding";
        internal bool Landed => Round && Round.shipHasLanded && !Round.inShipPhase && !Round.shipIsLeaving;
        internal float SoundVolume => soundVolume.Value;
        /// <summary>
        /// True only while networked and Now is before freezeUntil.
        /// </summary>
        internal bool Frozen => net && net.IsListening && Now < freezeUntil;

        /// <summary>
        /// Binds the config with range limits, applies every Harmony patch in this assembly, and
        /// hooks scene unloading and application quit.
        /// </summary>
        private void Awake()
        {
            gameObject.hideFlags |= HideFlags.HideAndDontSave;
            Instance = this;
            angerChance = Config.Bind("Rewards", "Company attack chance", 10f, new ConfigDescription("One independent chance per draw to trigger the Company's normal attack.", new AcceptableValueRange<float>(0, 100)));
            soundVolume = Config.Bind("Audio", "Draw sound volume", .9f, new ConfigDescription("Local volume of the machine's spatial sounds.", new AcceptableValueRange<float>(0, 1)));
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(NagroPlugin).Assembly);
            SceneManager.sceneUnloaded += SceneUnloaded;
            Application.quitting += Quitting;
            Logger.LogInfo("Prize-O-Matic " + Version + " loaded.");
        }

        /// <summary>
        /// The flag stops SceneUnloaded from marking tokens lost while the game shuts down.
        /// </summary>
        private void Quitting()
        {
            quitting = true;
            if (Server && campaign != null) Save();
        }

        private void OnDestroy()
        {
            SceneManager.sceneUnloaded -= SceneUnloaded;
            Application.quitting -= Quitting;
            Unbind();
            FreezeController.Restore();
            world?.Dispose();
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// When a scene unloads, the server marks issued tokens as Lost if their object is gone, or
        /// if it lay in the unloaded scene, or anywhere during a CompanyBuilding unload, outside
        /// the ship room and not held by a player in the ship. Example: a token left on the counter
        /// when the company scene unloads becomes Lost, while one carried into the ship stays
        /// Issued. Tokens missing from live are not touched.
        /// </summary>
        private void SceneUnloaded(Scene scene)
        {
            if (world != null && world.Scene == scene) { world.Dispose(); world = null; }
            if (Server && campaign != null && !quitting)
            {
                // A token left in the unloaded scene is already destroyed with it; one left at the
                // company may stand in another scene, outside the ship.
                foreach (var g in campaign.Gear.Where(g => g.IsToken && g.Status == TokenStatus.Issued))
                    if (live.TryGetValue(g.Serial, out var obj) && (!obj || (obj.gameObject.scene == scene || scene.name == "CompanyBuilding") && !obj.isInShipRoom))
                        if (!obj || !obj.playerHeldBy || !obj.playerHeldBy.isInHangarShipRoom) g.Status = TokenStatus.Lost;
                Save();
            }
        }

        private void Update()
        {
            var active = NetworkManager.Singleton;
            if (!active || !active.IsListening || active.CustomMessagingManager == null) active = null;
            if (active != net)
            {
                // A new or vanished NetworkManager resets every per-session map, the campaign, the
                // snapshot, the freeze and the machine before rebinding.
                Unbind(); net = active; slot = null; campaign = null; invalidSave = false; identities.Clear(); live.Clear(); holds.Clear(); leverHolds.Clear(); kitChannels.Clear(); lastGearUse.Clear(); lastTravel.Clear();
                freezeUntil = 0; snapshot = null; nextHello = 0;
                FreezeController.Restore();
                world?.Dispose(); world = null;
                if (net) Bind();
            }
            // Per-frame work: counter layers, freeze application, machine animation and portal
            // following. Everything after the 0.2 s check runs at most five times a second.
            if (!net || !Round) return;
            UpdateCounterPickup();
            if (Frozen) FreezeController.Tick(); else FreezeController.Restore();
            world?.Animate(snapshot, Now);
            foreach (var gate in gates.Values) gate.Follow();
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .2f;
            // Each machine says hello every two seconds of Now, the host included through Send's
            // direct path, so the server keeps identities current and resends state.
            if (Now >= nextHello) { nextHello = (float)Now + 2; Send(new Request { Op = "hello", Identity = Identity() }); }
            if (Server)
            {
                if (!Ready()) return;
                // Order matters: participants and sale reconciliation may add tokens, RefreshLive
                // tracks spawned objects before UpdateCompany spawns pending tokens, and the draw,
                // kit and rift steps then work from current records.
                ObserveParticipants(); ReconcileProgress(); RefreshLive(); UpdateCompany(); UpdateDraw(); UpdateKitChannels(); UpdateRifts();
                // Resumes a stored Time Stop after a reload. With 12 s of UTC time left and the
                // local freeze expired, freezeUntil becomes Now + 12; the remainder is capped at
                // 30.
                if (campaign.FreezeUtc > DateTime.UtcNow.Ticks && freezeUntil < Now)
                    freezeUntil = Now + Math.Min(30, (campaign.FreezeUtc - DateTime.UtcNow.Ticks) / 1e7);
            }
            ApplyMetadata();
        }

        /// <summary>
        /// Reads a persistent GUID from the general ES3 save and replaces anything not in the
        /// 32-digit "N" format with a fresh GUID, saved back at once.
        /// </summary>
        private string Identity()
        {
            if (localIdentity != null) return localIdentity;
            localIdentity = ES3.Load<string>("CompanyGym.LocalIdentity", "LCGeneralSaveData", "");
            if (!Guid.TryParseExact(localIdentity, "N", out _)) ES3.Save("CompanyGym.LocalIdentity", localIdentity = Guid.NewGuid().ToString("N"), "LCGeneralSaveData");
            return localIdentity;
        }

        /// <summary>
        /// Matches by actual client id and requires a controlled player, or a dead one when
        /// deadAllowed is set.
        /// </summary>
        internal PlayerControllerB Player(ulong client, bool deadAllowed = false)
            => !Round ? null : Round.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client && (p.isPlayerControlled || deadAllowed && p.isPlayerDead));

        /// <summary>
        /// Prefers "steam:" plus the steam id, falls back to "lan:" plus the hello GUID, and
        /// otherwise returns null; callers skip null accounts.
        /// </summary>
        private string Account(PlayerControllerB player)
        {
            if (!player) return null;
            if (player.playerSteamId != 0) return "steam:" + player.playerSteamId;
            return identities.TryGetValue(player.actualClientId, out string id) ? "lan:" + id : null;
        }

        /// <summary>
        /// Loads the campaign once per save slot on the server, excluding challenge files. A
        /// missing key gives a new Campaign; an invalid one sets invalidSave and logs the error.
        /// The loaded state is saved straight back.
        /// </summary>
        internal bool Ready()
        {
            var manager = GameNetworkManager.Instance;
            if (!Server || !manager || !Round || Round.isChallengeFile || !TimeOfDay.Instance ||
                string.IsNullOrEmpty(manager.currentSaveFileName)) return false;
            if (slot == manager.currentSaveFileName) return campaign != null && !invalidSave;
            slot = manager.currentSaveFileName; invalidSave = false; campaign = null; live.Clear();
            try
            {
                string json = ES3.Load<string>(SaveKey, slot, null);
                campaign = json == null ? new Campaign() : JsonConvert.DeserializeObject<Campaign>(json, JsonSettings);
                if (campaign == null || !campaign.Valid()) throw new InvalidOperationException("Invalid reward save.");
                // Portal links are transient; never preserve an anchor through a save load.
                foreach (var record in campaign.Gear) { record.RiftUntil = 0; record.A = record.B = null; }
                // Draw timers count against Now, which restarts each session, so a loaded draw
                // restarts its timeline from this moment.
                if (campaign.Draw != null) campaign.Draw.Started = Now;
                Save();
            }
            catch (Exception e) { invalidSave = true; Logger.LogError("Could not load reward save: " + e); }
            return campaign != null && !invalidSave;
        }

        internal string Json() => JsonConvert.SerializeObject(campaign, JsonSettings);

        /// <summary>
        /// Returns false without writing when not the server, when there is no campaign, after a
        /// failed load, or when no slot is known.
        /// </summary>
        internal bool Save()
        {
            if (!Server || campaign == null || invalidSave || string.IsNullOrEmpty(slot)) return false;
            try { ES3.Save(SaveKey, Json(), slot); return true; }
            catch (Exception e) { Logger.LogError("Could not save rewards: " + e); return false; }
        }

        /// <summary>
        /// Every persistent mutation goes through here. On a failed save the campaign becomes a new
        /// object deserialized from the earlier JSON, so records captured before the call no longer
        /// belong to it; callers return as soon as this reports false.
        /// </summary>
        internal bool Change(Action action)
        {
            // If the mutated campaign cannot be saved, roll it back to the
            // state serialized before the action ran.
            string revert = Json();
            action();
            if (Save()) return true;
            campaign = JsonConvert.DeserializeObject<Campaign>(revert, JsonSettings);
            return false;
        }

        /// <summary>
        /// While landed on a timed non-company moon, adds the account of each living controlled
        /// player to the quota entry for the current cycle, saving only when someone new was added.
        /// </summary>
        private void ObserveParticipants()
        {
            // Only the elapsed production day is reward-eligible. A landing on the
            // Company planet stops the same timer, so that optional detour cannot add people.
            if (!Landed || Company || !Round.currentLevel.planetHasTime) return;
            var time = TimeOfDay.Instance;
            var quota = campaign.Quota(time.timesFulfilledQuota, time.profitQuota);
            bool changed = false;
            foreach (var player in Round.allPlayerScripts)
            {
                if (!player || !player.isPlayerControlled || player.isPlayerDead) continue;
                string account = Account(player);
                if (account != null && !quota.People.Contains(account)) { quota.People.Add(account); changed = true; }
            }
            if (changed) Save();
        }

        /// <summary>
        /// Records a quota sale. Eligible people are the cycle's recorded participants joined with
        /// the wallet's participants; if both are empty, every controlled or dead player's account
        /// is used. A rise in gear count after RecordSale means tokens were created and is
        /// announced. Any successful recording broadcasts.
        /// </summary>
        internal void Sale(int cycle, int target, int total)
        {
            if (!Ready() || target < 1 || total < 0) return;
            var quota = campaign.Quotas.Find(x => x.Cycle == cycle);
            var people = (quota?.People ?? new List<string>()).Concat(Wallet.Participants(cycle)).Distinct().ToArray();
            if (people.Length == 0)
                people = Round.allPlayerScripts.Where(p => p && (p.isPlayerControlled || p.isPlayerDead)).Select(Account).Where(k => k != null).Distinct().ToArray();
            int before = campaign.Gear.Count;
            if (!Change(() => campaign.RecordSale(cycle, target, total, people))) return;
            if (campaign.Gear.Count > before)
            {
                Logger.LogInfo("Quota rewards earned: " + (campaign.Gear.Count - before) + " physical token(s).");
                BroadcastNotice("Quota reward earned. Collect your token at the scrap counter.");
            }
            Broadcast();
        }

        /// <summary>
        /// Calls Sale when the quota is met and the cycle has no record, is not marked Normal, or
        /// lacks Super while the sales reach twice its Target. Example: with target 300, sales of
        /// 650, Normal set and Super unset, Sale is called.
        /// </summary>
        private void ReconcileProgress()
        {
            if (!Company || !Landed) return;
            var time = TimeOfDay.Instance;
            var quota = campaign.Quotas.Find(x => x.Cycle == time.timesFulfilledQuota);
            if (time.profitQuota > 0 && time.quotaFulfilled >= time.profitQuota &&
                (quota == null || !quota.Normal || !quota.Super && time.quotaFulfilled >= 2L * quota.Target))
                Sale(time.timesFulfilledQuota, time.profitQuota, time.quotaFulfilled);
        }

        /// <summary>
        /// The first pass registers serial-0 gear, refreshes live, and marks non-token gear Claimed
        /// when it is first held, clearing the draw if that gear was its reward. The second pass
        /// drops destroyed entries and claims held company rewards. New registrations cause one
        /// broadcast and checkpoint.
        /// </summary>
        private void RefreshLive()
        {
            bool register = false;
            foreach (var item in UnityEngine.Object.FindObjectsOfType<NagroItem>())
            {
                if (item.Serial == 0 && RegisterExternalGear(item)) register = true;
                if (item.Prop && item.Prop.IsSpawned && item.Serial >= 1)
                {
                    live[item.Serial] = item.Prop;
                    var g = campaign.Find(item.Serial);
                    if (g != null && !g.Claimed && !g.IsToken && item.Prop.isHeld) { g.Claimed = true; Save(); if (campaign.Draw != null && campaign.Draw.RewardSerial == g.Serial) { campaign.Draw = null; Save(); Broadcast(); } }
                }
            }
            foreach (var pair in live.ToArray())
            {
                if (!pair.Value)
                {
                    // Null after scene-driven cleanup; do not erase the awaiting-pickup row.
                    live.Remove(pair.Key);
                    continue;
                }
                var g = campaign.Find(pair.Key);
                if (g != null && g.Kind == GearKind.CompanyReward && !g.Claimed && pair.Value.isHeld)
                { g.Claimed = true; if (campaign.Draw?.RewardSerial == g.Serial) campaign.Draw = null; Save(); Broadcast(); }
            }
            if (register) { Broadcast(); CheckpointShip(); }
        }

        /// <summary>
        /// Runs after the frame's Update calls, so the freeze pin is applied over that frame's
        /// changes.
        /// </summary>
        private void LateUpdate()
        {
            if (Frozen) FreezeController.Pin();
            GearEffects.Tick();
        }

        /// <summary>
        /// Server: disposes the machine on leaving the company, and builds it from the desk on
        /// arrival. When the counter is idle it places each pending token on the counter, Super
        /// tokens 0.18 m to the desk's right and reward tokens 0.18 m to the left, snapped 0.025 m
        /// above the surface found below.
        /// </summary>
        private void UpdateCompany()
        {
            if (!Company || !Landed) { if (world != null) { world.Dispose(); world = null; Broadcast(); } return; }
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (!desk) return;
            if (world == null) { world = new MachineWorld(this, desk); Broadcast(); }
            // Defer token issuance while the counter is grabbing or selling items.
            if (desk.inGrabbingObjectsAnimation || desk.itemsOnCounter.Count > 0 ||
                (bool)AccessTools.Field(typeof(DepositItemsDesk), "inSellingItemsAnimation").GetValue(desk)) return;
            foreach (var g in campaign.Gear.Where(g => g.IsToken && g.Status == TokenStatus.PendingSpawn).ToArray())
            {
                var center = desk.triggerCollider.bounds.center;
                center.y = desk.triggerCollider.bounds.min.y + .05f;
                center += desk.transform.right * (g.Kind == GearKind.SuperToken ? .18f : -.18f);
                if (Physics.Raycast(center + Vector3.up * 1.5f, Vector3.down, out var hit, 3,
                    Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    center.y = hit.point.y + .025f;
                try
                {
                    // Spawn first and mark issued; if saving fails, despawn the object again.
                    var prop = Spawn(g, center, false, false);
                    g.Status = TokenStatus.Issued;
                    if (!Save())
                    {
                        prop.NetworkObject.Despawn(true);
                        g.Status = TokenStatus.PendingSpawn;
                    }
                    else
                    {
                        Logger.LogInfo("Physical token issued on counter: " + g.Serial);
                        Broadcast();
                    }
                }
                catch (Exception e) { Logger.LogError("Token delivery failed: " + e); }
            }
        }

        /// <summary>
        /// Converts a Point to a vector; yaw and flags are dropped.
        /// </summary>
        internal static Vector3 V(Point p) => new Vector3(p.X, p.Y, p.Z);
        /// <summary>
        /// Every Point built here is marked Valid.
        /// </summary>
        internal static Point P(Vector3 p, float yaw = 0, int flags = 0) => new Point { X = p.x, Y = p.y, Z = p.z, Yaw = yaw, Flags = flags, Valid = true };
        /// <summary>
        /// Identifies one landing as quotas met, days left, level id and map seed joined by colons,
        /// for example "3:2:7:12345".
        /// </summary>
        internal string DayKey => TimeOfDay.Instance.timesFulfilledQuota + ":" + TimeOfDay.Instance.daysUntilDeadline + ":" + Round.currentLevelID + ":" + Round.randomMapSeed;
        /// <summary>
        /// A notice for the local player is shown directly; any other player gets a targeted event.
        /// </summary>
        internal void Notice(ulong player, string message)
        {
            if (net && player == net.LocalClientId)
            {
                HUDManager.Instance?.DisplayTip("Prize-O-Matic", message);
                return;
            }
            SendEvent(new NetEvent { Op = "Notice", Player = player, Text = message }, player);
        }
        /// <summary>
        /// Shown locally and sent to every client with ulong.MaxValue as the player.
        /// </summary>
        private void BroadcastNotice(string message)
        {
            HUDManager.Instance?.DisplayTip("Prize-O-Matic", message);
            SendEvent(new NetEvent { Op = "Notice", Player = ulong.MaxValue, Text = message });
        }

        /// <summary>
        /// Only one draw may exist at a time. The held token must be in an inventory slot, match
        /// its record, and be Issued. If a wallet is installed but not active, the draw is
        /// deferred. The reservation saves with AwaitingLever set, and a company-item prize whose
        /// item is missing becomes money. The token is consumed only after that save.
        /// </summary>
        internal void Insert(PlayerControllerB player, ulong objectId)
        {
            if (campaign.Draw != null) { Notice(player.actualClientId, "Collect the previous reward first."); return; }
            var prop = player.currentlyHeldObjectServer;
            var item = prop ? prop.GetComponent<NagroItem>() : null;
            if (!item || !prop.IsSpawned || prop.NetworkObjectId != objectId || prop.isPocketed ||
                item.Kind > GearKind.SuperToken || Array.IndexOf(player.ItemSlots, prop) < 0)
            { Notice(player.actualClientId, "Hold a Reward Token or Super Token."); return; }
            var token = campaign.Find(item.Serial);
            if (token == null || !token.IsToken || token.Status != TokenStatus.Issued || token.Kind != item.Kind)
            { Notice(player.actualClientId, "This token is invalid or has already been used."); return; }
            bool wallet = Wallet.Present;
            if (wallet && !Wallet.Active)
            { Notice(player.actualClientId, "Crew Wallet is unavailable. Try again shortly."); Logger.LogWarning("Reward draw deferred: the installed Crew Wallet is not ready."); return; }
            if (!Change(() =>
            {
                var draw = campaign.Reserve(token.Serial, wallet ? "wallet" : "credits", Now, angerChance.Value);
                draw.AwaitingLever = true;
                if (draw.Prize.Kind == PrizeKind.CompanyItem && !CompanyItem(Rules.CompanyNames[draw.Prize.Index])) draw.Prize.Kind = PrizeKind.Money;
            })) return;
            Consume(player, prop); CheckpointShip(); Broadcast();
            Logger.LogInfo("Token inserted; awaiting lever: " + campaign.Draw.Id + ", " + campaign.Draw.TokenKind + ", " + campaign.Draw.Backend);
            if (wallet) Logger.LogInfo("Reward wallet: " + Wallet.Description);
        }

        /// <summary>
        /// Wallet draws wait until the wallet is active. Setting Started starts the payout timeline
        /// in UpdateDraw.
        /// </summary>
        internal void PullLever(PlayerControllerB player)
        {
            var draw = campaign.Draw;
            if (draw == null || !draw.AwaitingLever) return;
            if (draw.Backend == "wallet" && !Wallet.Active)
            { Notice(player.actualClientId, "Crew Wallet is unavailable. Your token is safe in the machine."); return; }
            if (!Change(() => { draw.AwaitingLever = false; draw.Started = Now; })) return;
            Broadcast();
            Logger.LogInfo("Lever pulled; draw started: " + draw.Id);
        }

        /// <summary>
        /// Example: BaseMoney 50 with Multiplier 3 on the credits backend gives "+150 CREDITS".
        /// Item prizes show the upper-cased name.
        /// </summary>
        internal string PrizeLabel(DrawRecord draw) => draw.Prize.Kind == PrizeKind.Money ?
            "+" + draw.BaseMoney * draw.Prize.Multiplier + (draw.Backend == "wallet" ? " BM / MEMBER" : " CREDITS") :
            (draw.Prize.Kind == PrizeKind.CompanyItem ? Rules.CompanyNames[draw.Prize.Index] : Rules.GearNames[draw.Prize.Index]).ToUpperInvariant();

        /// <summary>
        /// Timeline after the lever: at IncidentAt seconds an unpaid draw may trigger the desk
        /// attack (skipped, but marked handled, while frozen or already attacking). Payment comes
        /// at 9 s. Money draws clear at 10.5 s; item draws stay until the reward is claimed, and a
        /// missing reward object is respawned at the machine.
        /// </summary>
        private void UpdateDraw()
        {
            var draw = campaign.Draw; if (draw == null || draw.AwaitingLever || !Company || !Landed || world == null) return;
            if (draw.Incident && !draw.IncidentHandled && Now - draw.Started >= draw.IncidentAt && !draw.Paid)
            {
                var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
                if (Frozen || desk && desk.attacking)
                    Change(() => campaign.Draw.IncidentHandled = true);
                else if (desk && !desk.inGrabbingObjectsAnimation && Change(() => campaign.Draw.IncidentHandled = true))
                {
                    Logger.LogInfo("Company incident: " + draw.Id);
                    desk.AttackPlayersServerRpc();
                }
            }
            // A Change above may have swapped the campaign, so the draw is read again before each
            // stage.
            draw = campaign.Draw; if (draw == null) return;
            if (!draw.Paid && Now - draw.Started >= 9)
            {
                // A throw leaves Paid false, so the next tick retries the payment.
                try { Pay(draw); }
                catch (Exception e) { Logger.LogError("Reward delivery remains pending: " + e); }
                Broadcast();
            }
            draw = campaign.Draw;
            if (draw == null || !draw.Paid) return;
            if (draw.RewardSerial > 0)
            {
                var gear = campaign.Find(draw.RewardSerial);
                if (gear == null) return;
                if (gear.Claimed) { campaign.Draw = null; Save(); Broadcast(); return; }
                if (!live.TryGetValue(gear.Serial, out var prop) || !prop || !prop.IsSpawned)
                { Spawn(gear, world.RewardPoint, false, false); Broadcast(); }
            }
            else if (Now - draw.Started >= 10.5) { campaign.Draw = null; Save(); Broadcast(); }
        }

        /// <summary>
        /// Pays a draw. A money prize is marked paid and its token consumed before granting, and
        /// both are reverted when the grant returns false or throws. The JSON handed to the wallet
        /// and the terminal already carries that paid state. The checked multiplication throws
        /// before any change on overflow.
        /// </summary>
        private void Pay(DrawRecord draw)
        {
            if (draw.AwaitingLever) return;
            if (draw.Backend == "wallet" && !Wallet.Active) return;
            if (draw.Prize.Kind == PrizeKind.CompanyItem && !CompanyItem(Rules.CompanyNames[draw.Prize.Index]) &&
                !Change(() => draw.Prize.Kind = PrizeKind.Money)) return;
            if (draw.Prize.Kind == PrizeKind.Money)
            {
                int amount = checked(draw.BaseMoney * draw.Prize.Multiplier);
                var token = campaign.Find(draw.Token);
                draw.Paid = true;
                token.Status = TokenStatus.Consumed;
                bool granted;
                try
                {
                    granted = draw.Backend == "wallet"
                        ? Wallet.Grant(draw.Id, draw.People.ToArray(), amount, Json())
                        : CreditTerminal(amount);
                }
                catch { draw.Paid = false; token.Status = TokenStatus.Reserved; throw; }
                if (!granted) { draw.Paid = false; token.Status = TokenStatus.Reserved; return; }
                BroadcastNotice("Crew reward: " + amount + (draw.Backend == "wallet" ? " BM per participant." : " terminal credits."));
            }
            else
            {
                // Finalize the consumed-token state and the reward record
                // atomically. A failed save must not create a duplicate prize.
                if (!Change(() =>
                {
                    // A Unique prize's index is used as the GearKind; any other item prize becomes
                    // a CompanyReward named from CompanyNames.
                    var gear = campaign.Add(draw.Prize.Kind == PrizeKind.Unique ? (GearKind)draw.Prize.Index : GearKind.CompanyReward);
                    if (gear.Kind == GearKind.CompanyReward) gear.External = Rules.CompanyNames[draw.Prize.Index];
                    gear.RewardId = draw.Id;
                    draw.RewardSerial = gear.Serial;
                    draw.Paid = true;
                    campaign.Find(draw.Token).Status = TokenStatus.Consumed;
                })) return;
                BroadcastNotice("Reward ready. Collect " + PrizeLabel(draw) + ".");
            }
            Logger.LogInfo("Reward committed: " + draw.Id + ", " + PrizeLabel(draw));
        }

        /// <summary>
        /// Adds terminal credits, capped at 10,000,000 (9,999,900 plus 500 gives 10,000,000). The
        /// campaign JSON and credits go into the slot's ES3 file, the cached instance if there is
        /// one, and are synced to disk. On failure the cached values are put back and the error
        /// rethrown. Only a completed write updates the terminal and clients.
        /// </summary>
        private bool CreditTerminal(int amount)
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (!terminal) return false;
            int after = (int)Math.Min(10000000L, (long)terminal.groupCredits + amount);
            // Save file, reward card, and terminal credit are written together. If an ES3
            // operation fails, the cached file contents are restored and the reward stays retryable.
            ES3File file = null;
            bool cached = ES3File.cachedFiles != null && ES3File.cachedFiles.TryGetValue(slot, out file);
            if (!cached) file = new ES3File(slot);
            string revertFile = file.Load<string>(SaveKey, null);
            int previousCredits = file.Load<int>("GroupCredits", terminal.groupCredits);
            try
            {
                file.Save(SaveKey, Json());
                file.Save("GroupCredits", after);
                // Explicit write, independent of the autosave setting.
                file.Sync(new ES3Settings(slot) { location = ES3.Location.File });
            }
            catch
            {
                if (cached)
                {
                    if (revertFile == null) file.DeleteKey(SaveKey);
                    else file.Save(SaveKey, revertFile);
                    file.Save("GroupCredits", previousCredits);
                }
                throw;
            }
            terminal.groupCredits = after;
            terminal.SyncGroupCreditsClientRpc(after, -1);
            return true;
        }

        /// <summary>
        /// Runs the counter layer check just before the local player's grab and hover logic, so the
        /// vanilla raycast sees the adjusted layers.
        /// </summary>
        [HarmonyPatch]
        private static class CounterPickupPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
                yield return AccessTools.Method(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
            }

            private static void Prefix(PlayerControllerB __instance)
            {
                if (Instance && __instance == Local) Instance.UpdateCounterPickup();
            }
        }

        /// <summary>
        /// Registers the items when the network manager starts; RegisterItems returns early on
        /// later calls.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class RegisterPatch { private static void Prefix() => Instance?.RegisterItems(); }
        /// <summary>
        /// For mod items, the saved integer is the item's serial and the original method is
        /// skipped.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "GetItemDataToSave")]
        private static class SaveGearPatch { private static bool Prefix(GrabbableObject __instance, ref int __result) { var item = __instance.GetComponent<NagroItem>(); if (!item) return true; __result = item.Serial; return false; } }
        /// <summary>
        /// Restores the serial from the save and, on the server, re-enters the object in live; the
        /// original load is skipped for mod items.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "LoadItemSaveData")]
        private static class LoadGearPatch { private static bool Prefix(GrabbableObject __instance, int __0) { var item = __instance.GetComponent<NagroItem>(); if (!item) return true; item.Serial = __0; if (Instance && Instance.Server && __0 > 0) Instance.live[__0] = __instance; return false; } }
        /// <summary>
        /// Enables the Q and E item keys for the owner while holding a vault or rift.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "EquipItem")]
        private static class EquipPatch
        {
            private static void Postfix(GrabbableObject __instance)
            {
                var item = __instance.GetComponent<NagroItem>(); if (item && __instance.IsOwner && __instance.playerHeldBy)
                    __instance.playerHeldBy.equippedUsableItemQE = item.Kind == GearKind.GravityVault || item.Kind == GearKind.FreightRift;
            }
        }
        /// <summary>
        /// Forwards the owner's gear activation to the server; a false second argument is sent as a
        /// release, which ends a kit channel.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
        private static class ActivatePatch { private static void Postfix(GrabbableObject __instance, bool __1) { var item = __instance.GetComponent<NagroItem>(); if (Instance && item && __instance.IsOwner && item.Kind > GearKind.SuperToken) Instance.Send(new Request { Op = "gear", Object = __instance.NetworkObjectId, Release = !__1 }); } }
        /// <summary>
        /// Sends a secondary request only when the first argument is false.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "ItemInteractLeftRightOnClient")]
        private static class SecondaryPatch
        { private static void Postfix(GrabbableObject __instance, bool __0) { var item = __instance.GetComponent<NagroItem>(); if (!__0 && Instance && item && __instance.IsOwner) Instance.Send(new Request { Op = "secondary", Object = __instance.NetworkObjectId }); } }
        /// <summary>
        /// Skips the original handler while a vault or rift is held, so that key press does nothing
        /// else.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
        private static class PreserveInteractionKeyPatch
        { private static bool Prefix(PlayerControllerB __instance) { var item = __instance.currentlyHeldObjectServer?.GetComponent<NagroItem>(); return !item || item.Kind != GearKind.GravityVault && item.Kind != GearKind.FreightRift; } }
        /// <summary>
        /// Sends a release when the local player lets go of use while holding the kit, cancelling
        /// the channel.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        private static class CancelKitPatch { private static void Prefix(PlayerControllerB __instance) { var prop = __instance.currentlyHeldObjectServer; var item = prop ? prop.GetComponent<NagroItem>() : null; if (Instance && __instance == Local && item && item.Kind == GearKind.LastShiftKit) Instance.Send(new Request { Op = "gear", Object = prop.NetworkObjectId, Release = true }); } }
        /// <summary>
        /// Keeps the client from placing tokens on the sale counter; field gear is still allowed.
        /// </summary>
        [HarmonyPatch(typeof(DepositItemsDesk), "PlaceItemOnCounter")]
        private static class RefuseTokenPatch { private static bool Prefix(PlayerControllerB __0) { var item = __0?.currentlyHeldObjectServer?.GetComponent<NagroItem>(); return !item || item.Kind > GearKind.SuperToken; } }
        /// <summary>
        /// Refuses tokens on the server's desk RPC too; unresolved references fall through to the
        /// original.
        /// </summary>
        [HarmonyPatch(typeof(DepositItemsDesk), "AddObjectToDeskServerRpc")]
        private static class RefuseTokenServerPatch { private static bool Prefix(NetworkObjectReference __0) { NetworkObject obj; if (!__0.TryGet(out obj)) return true; var item = obj.GetComponent<NagroItem>(); return !item || item.Kind > GearKind.SuperToken; } }
        /// <summary>
        /// Captures cycle, quota and sales before the sale runs, then reports sales plus the sold
        /// amount, clamped to int.MaxValue. Example: 200 already sold plus 150 reports 350.
        /// </summary>
        [HarmonyPatch(typeof(DepositItemsDesk), "SellAndDisplayItemProfits")]
        private static class SalePatch
        {
            private static void Prefix(out int[] __state) { var time = TimeOfDay.Instance; __state = time ? new[] { time.timesFulfilledQuota, time.profitQuota, time.quotaFulfilled } : null; }
            private static void Postfix(int __0, int[] __state)
            { if (Instance && Instance.Server && __state != null && __0 > 0) Instance.Sale(__state[0], __state[1], (int)Math.Min((long)int.MaxValue, (long)__state[2] + __0)); }
        }
        /// <summary>
        /// Saves the campaign whenever the game saves ship items.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        private static class SaveCampaignPatch { private static void Prefix() { if (Instance && Instance.Server) Instance.Save(); } }
        /// <summary>
        /// A game reset replaces the campaign with a fresh one and saves it.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
        private static class ResetCampaignPatch { private static void Postfix() { if (!Instance || !Instance.Server) return; Instance.campaign = new Campaign(); Instance.Save(); } }

        /// <summary>
        /// Rewrites item weight reads in the listed player methods and in the GrabObject coroutine.
        /// Each "load itemProperties, then load weight" pair becomes a Nop followed by a call to
        /// CarryWeight, which takes the object already on the stack. The very high priority makes
        /// it run before other transpilers.
        /// </summary>
        [HarmonyPatch]
        private static class CarryPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in new[] { "BeginGrabObject", "GrabObjectClientRpc", "DespawnHeldObjectOnClient", "SetObjectAsNoLongerHeld", "PlaceGrabbableObject", "DestroyItemInSlot" })
                    yield return AccessTools.Method(typeof(PlayerControllerB), name);
                yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), "GrabObject"));
            }
            [HarmonyPriority(Priority.VeryHigh)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                var list = original.ToList();
                var properties = AccessTools.Field(typeof(GrabbableObject), nameof(GrabbableObject.itemProperties));
                var weight = AccessTools.Field(typeof(Item), nameof(Item.weight));
                // Starts at 1 so that each weight load can check the instruction before it.
                for (int i = 1; i < list.Count; i++)
                    if (list[i].LoadsField(weight, false) && list[i - 1].LoadsField(properties, false))
                    {
                        list[i - 1].opcode = OpCodes.Nop; list[i - 1].operand = null;
                        list[i].opcode = OpCodes.Call; list[i].operand = AccessTools.Method(typeof(NagroPlugin), "CarryWeight");
                    }
                return list;
            }
        }
    }
}
