/*
 * Runs a prize machine at the sale counter, with the host as the only authority. A persistent
 * MonoBehaviour follows the network session. On the host it loads a per-save campaign through Easy
 * Save 3, turns quota sales into token records, places those tokens on the counter, and turns an
 * inserted token plus a lever pull into credits, a parcel of items or a piece of equipment.
 * Clients send only small JSON requests through named custom messages. The host checks each
 * request, edits the campaign inside Change (which saves the edit or rolls it back), then pushes a
 * numbered Snapshot and one-off NetEvents that peers apply locally. Equipment use (vault packing,
 * wall portals, the revival kit, the time stop) follows the same request, check, Change and
 * Broadcast path, and Harmony patches feed sales, deaths, grabs, item use and item save data into
 * it. Update drives most of the work on a 0.2 s tick, and a change of NetworkManager clears all
 * session state before binding again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nagrodomad;

public sealed class NagroPlugin : MonoBehaviour
{
    /// <summary>
    /// Resolved lazily by CarryWeight from another loaded assembly's CarryWeight method. While no
    /// such type is found the field stays null, so the assembly scan runs again on the next call.
    /// </summary>
    static Func<GrabbableObject, float> companyWeight;
    /// <summary>
    /// Every JsonConvert call here uses these settings. TypeNameHandling.None and ignored metadata
    /// keep incoming JSON from choosing which .NET types get built, and MaxDepth caps nesting at 24
    /// levels.
    /// </summary>
    internal static readonly JsonSerializerSettings JsonSettings = new() { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 24 };
    /// <summary>
    /// Message names carry a protocol version. Clients send only RequestMessage to the host; the
    /// host sends full state, state fragments and one-off events back. Bind registers each set on
    /// the matching side.
    /// </summary>
    const string RequestMessage = "galtavo.nagrodomad/1/request", StateMessage = "galtavo.nagrodomad/1/state", EventMessage = "galtavo.nagrodomad/1/event", StateFragmentMessage = "galtavo.nagrodomad/1/state-fragment";
    public const string Id = "galtavo.nagrodomad", Version = "0.7.1";
    /// <summary>
    /// Key of the campaign JSON inside the save slot file. CreditTerminal writes it next to the
    /// credit total so both land in one file sync.
    /// </summary>
    internal const string SaveKey = "galtavo.nagrodomad.campaign.v1";
    internal static NagroPlugin Instance;
    /// <summary>
    /// Host-side persistent data for the current save slot. It is null until Ready loads it, and
    /// Change replaces the whole object with an earlier copy when an edit fails.
    /// </summary>
    internal Campaign campaign;
    internal NetworkManager net;
    CustomMessagingManager messages;
    internal MachineWorld world;
    /// <summary>
    /// Latest state. The host builds it in Broadcast and clients take it in AcceptState;
    /// ApplyMetadata, the machine animation and the portal views all read from it.
    /// </summary>
    internal Snapshot snapshot;
    string slot, localIdentity;
    bool quitting, invalidSave, pendingPickupSave;
    float nextTick, nextHello, nextWorldAttempt;
    /// <summary>
    /// Host counter stamped on each snapshot. Clients refuse a snapshot whose revision is not above
    /// the one they already hold for the same campaign.
    /// </summary>
    long revision;
    MachineWorld ambientWorld;
    DepositItemsDesk ambientDesk;
    /// <summary>
    /// Server-time deadlines for the machine's next idle cue and for the cue that follows a counter
    /// attack; postAttackDue of 0 means no such cue is scheduled.
    /// </summary>
    double nextMachineIdle, postAttackDue;
    bool observedAttack;
    Scene companyScene;
    /// <summary>
    /// Per-client timestamps in Now units. They limit gear use to one call per 0.15 s and portal
    /// travel to one trip per second; ForgetClient and Unbind clear them.
    /// </summary>
    readonly Dictionary<ulong, double> lastGearUse = new();
    readonly Dictionary<ulong, double> lastTravel = new();
    /// <summary>
    /// Portal views keyed "serial:side", rebuilt from the snapshot by UpdateGateModels.
    /// </summary>
    readonly Dictionary<string, PortalView> gates = new();
    /// <summary>
    /// restoredCargo lives on the host: props unpacked from a vault whose captured state
    /// MakeSnapshot sends to clients, pruned once they despawn. cargoMetadata lives on clients: the
    /// prop instance per network id that already had that state applied, so ApplyMetadata restores
    /// each instance once.
    /// </summary>
    readonly Dictionary<ulong, GrabbableObject> restoredCargo = new(), cargoMetadata = new();
    /// <summary>
    /// Original layers of sale-desk colliders that UpdateCounterPickup moved to layer 2 (Unity's
    /// Ignore Raycast layer), kept so they can be put back.
    /// </summary>
    readonly Dictionary<GameObject, int> counterLayers = new();
    /// <summary>
    /// Reflected game members that may be missing. Gift code checks giftValue for null, PositionRpc
    /// is invoked with ?. and rpcStage is read with ?..
    /// </summary>
    static readonly FieldInfo giftValue = AccessTools.Field(typeof(GiftBoxItem), "objectInPresentValue");
    static readonly MethodInfo PositionRpc = AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerPositionRpc");
    static readonly FieldInfo rpcStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    readonly SnapshotAssembly incomingSnapshot = new();
    /// <summary>
    /// Server time at which the time stop ends. Frozen compares Now with it, and clients copy it
    /// from each accepted snapshot.
    /// </summary>
    internal double freezeUntil;
    internal TimeLockOverlay timeLockOverlay;
    /// <summary>
    /// Fixed seed, so idle cue timing and choices follow the same sequence each time this runtime
    /// object is created.
    /// </summary>
    readonly System.Random machineRandom = new(932189);
    /// <summary>
    /// -1 means no cue has played yet, so Different accepts any first roll.
    /// </summary>
    int lastIdle = -1, lastPost = -1;
    /// <summary>
    /// Host map from campaign serial to its spawned prop. Spawn, RegisterExternalGear, RefreshLive
    /// and LoadGearPatch fill it; MakeSnapshot reports only entries whose prop is still spawned.
    /// </summary>
    internal readonly Dictionary<int, GrabbableObject> live = new();
    /// <summary>
    /// Client id to the 32-digit GUID from its hello request. Account uses it for players without a
    /// platform id, and one GUID is held by at most one client.
    /// </summary>
    readonly Dictionary<ulong, string> identities = new();
    /// <summary>
    /// Per-client start times for the insert hold, the lever hold and the last hello. HandleRequest
    /// accepts the follow-up request only within a time window after its hold began.
    /// </summary>
    readonly Dictionary<ulong, double> holds = new(), leverHolds = new(), lastRequest = new();
    /// <summary>
    /// Revival kit channels in progress, keyed by the user's client id; UpdateKitChannels completes
    /// or cancels them.
    /// </summary>
    readonly Dictionary<ulong, KitChannel> kitChannels = new();
    sealed class KitChannel { internal int Item; internal ulong Target; internal double Since; }
    /// <summary>
    /// One Item definition for each GearKind value from 0 to 5, filled by RegisterItems. A filled
    /// slot 0 marks registration as done.
    /// </summary>
    readonly Item[] definitions = new Item[6];
    /// <summary>
    /// Last time the obstruction notice went to each client; it limits that notice to one per 2 s.
    /// </summary>
    readonly Dictionary<ulong, double> gateNotices = new();
    /// <summary>
    /// Times in unscaled seconds for the local player. nextAutomaticGate spaces automatic portal
    /// attempts 0.25 s apart, and automaticGateCooldown pauses them for 1 s after arriving through
    /// a portal.
    /// </summary>
    float nextAutomaticGate, automaticGateCooldown;
    /// <summary>
    /// A pending automatic revival. Due is the server time to revive, Created is when it was
    /// queued, DeathSeen records that the player was seen dead since then, Death is the saved death
    /// anchor, and Level and Seed tie it to one landing.
    /// </summary>
    internal sealed class AutoRevival { internal int Level, Seed; internal double Due, Created; internal bool DeathSeen; internal Point Death; }
    internal readonly Dictionary<ulong, AutoRevival> autoRevives = new();
    /// <summary>
    /// Death anchor captured by the owning client just before KillPlayer runs.
    /// QueueAutomaticRevival prefers it when the host is that same player.
    /// </summary>
    Point localDeathPoint;
    /// <summary>
    /// Set on clients by a matching CrewWipe event. Only then does WaitForAutomaticKitPatch let the
    /// client's own ShipLeaveAutomatically call through.
    /// </summary>
    bool crewWipeAllowed;
    /// <summary>
    /// Bits of Point.Flags used here: 1 means inside the factory, 2 means stored in ship space or
    /// placed in the ship, and 4 marks a wall portal anchor.
    /// </summary>
    internal const int WallRiftFlag = 4;

    /// <summary>
    /// Records a scrap prop's state for vault storage or for client sync. Weight is forced to at
    /// least 1, and NaN or infinite weight becomes 1. Battery is -1 when no battery is inserted; a
    /// NaN charge becomes 0 and any other charge is clamped to 0..1. Example: weight 0.3 with
    /// charge 1.4 gives Weight 1 and Battery 1. The gift and lung fields stay null for other prop
    /// types.
    /// </summary>
    static Cargo CaptureCargo(GrabbableObject prop)
    {
        var item = prop.itemProperties;
        float weight = item.weight, battery = prop.insertedBattery is null ? -1f : prop.insertedBattery.charge;
        return new Cargo
        {
            Item = item.name,
            Prefab = item.spawnPrefab ? item.spawnPrefab.name : "",
            Value = prop.scrapValue,
            Weight = float.IsNaN(weight) || float.IsInfinity(weight) ? 1f : Mathf.Max(1f, weight),
            Data = item.saveItemVariable ? prop.GetItemDataToSave() : 0,
            Battery = prop.insertedBattery is null ? -1 : float.IsNaN(battery) ? 0f : Mathf.Clamp01(battery),
            GiftValue = prop is GiftBoxItem && giftValue != null ? (int?)giftValue.GetValue(prop) : null,
            LungPowered = prop is LungProp lung ? lung.isLungPowered : null
        };
    }

    /// <summary>
    /// Reverses CaptureCargo on a fresh or synced prop; the scrap value is set last.
    /// </summary>
    static void RestoreCargo(GrabbableObject prop, Cargo cargo)
    {
        if (prop.itemProperties.saveItemVariable) prop.LoadItemSaveData(cargo.Data);
        // A stored charge of 0 or less recreates the battery marked empty, and -1 leaves the
        // battery alone.
        if (cargo.Battery >= 0) prop.insertedBattery = new Battery(cargo.Battery <= 0f, cargo.Battery);
        if (prop is GiftBoxItem && cargo.GiftValue is { } gift && giftValue != null) giftValue.SetValue(prop, gift);
        if (prop is LungProp lung)
        {
            // The prop is marked undocked in both dock flags before its power state is restored.
            lung.isLungDocked = lung.isLungDockedInElevator = false;
            if (cargo.LungPowered is { } power) lung.isLungPowered = power;
        }
        prop.SetScrapValue(cargo.Value);
    }

    /// <summary>
    /// Matches the stored item name and, when one was stored, the prefab name too. It returns null
    /// when no listed item matches, which Vault treats as unavailable cargo.
    /// </summary>
    Item CargoDefinition(Cargo cargo) => Round.allItemsList.itemsList.FirstOrDefault(i => i && i.spawnPrefab && i.name == cargo.Item && (string.IsNullOrEmpty(cargo.Prefab) || i.spawnPrefab.name == cargo.Prefab));

    /// <summary>
    /// Host handler for primary and secondary gear use. A release ends any kit channel. Otherwise a
    /// client gets one call per 0.15 s, and the timestamp is set before the checks, so a rejected
    /// call still counts. The held object must be spawned, in hand rather than pocketed, match the
    /// requested network id, and be equipment rather than a token. A Serial of 0 marks a prop with
    /// no campaign record, which gets one first. Secondary use does nothing for the kit and the
    /// time core.
    /// </summary>
    void UseGear(PlayerControllerB player, ulong objectId, bool secondary, bool release, Point aim = null)
    {
        if (release) { kitChannels.Remove(player.actualClientId); return; }
        if (lastGearUse.TryGetValue(player.actualClientId, out var last) && Now - last < 0.15) return;
        lastGearUse[player.actualClientId] = Now;
        var held = player.currentlyHeldObjectServer;
        var item = held ? held.GetComponent<NagroItem>() : null;
        if (!item || !held.IsSpawned || held.NetworkObjectId != objectId || held.isPocketed || item.Kind <= GearKind.SuperToken) return;
        if (item.Serial == 0 && RegisterExternalGear(item)) { Broadcast(); CheckpointShip(); }
        var record = campaign.Find(item.Serial);
        // A record of another kind, or one already consumed or lost, cannot be used even while its
        // prop still exists.
        if (record is null || record.Kind != item.Kind || record.Status is TokenStatus.Consumed or TokenStatus.Lost)
        { Notice(player.actualClientId, "This equipment has no valid saved record."); return; }
        switch (record.Kind)
        {
            case GearKind.GravityVault: Vault(player, record, secondary); break;
            case GearKind.FreightRift: Rift(player, record, secondary, aim); break;
            case GearKind.LastShiftKit when !secondary: BeginKit(player, record); break;
            case GearKind.OvertimeCore when !secondary: Core(player, record); break;
        }
    }

    /// <summary>
    /// Primary use packs one loose scrap item; secondary use unpacks all stored cargo at once. Each
    /// unpack spends one charge, and a vault with no charges left also refuses packing.
    /// </summary>
    void Vault(PlayerControllerB player, GearRecord record, bool secondary)
    {
        if (secondary)
        {
            if (record.Cargo.Count == 0) { Notice(player.actualClientId, "The vault is empty. Unpacks left: " + record.Charges + "/3."); return; }
            if (record.Charges <= 0) { Notice(player.actualClientId, "The vault has no unpacks left."); return; }
            // Every cargo entry must resolve to an item before anything spawns, so unpacking is
            // all or nothing.
            var definitions = record.Cargo.Select(CargoDefinition).ToArray();
            if (definitions.Any(d => !d || !d.spawnPrefab)) { Notice(player.actualClientId, "A stored item is unavailable. Cargo remains secured."); return; }
            var spawned = new List<GrabbableObject>();
            bool changed = false;
            try
            {
                for (int i = 0; i < record.Cargo.Count; i++)
                {
                    var state = record.Cargo[i];
                    // Places three items per row in front of the player. i % 3 - 1 gives -1, 0 or
                    // 1 steps of 0.26 sideways, and each later row rises 0.12. Example: i = 4
                    // lands centred, 0.30 above the feet.
                    var position = player.transform.position + player.transform.forward + player.transform.right * ((i % 3 - 1) * .26f) + Vector3.up * (.18f + (i / 3) * .12f);
                    // Props spawned while the player is in the ship are parented to the ship
                    // transform.
                    var prop = UnityEngine.Object.Instantiate(definitions[i].spawnPrefab, position, Quaternion.Euler(definitions[i].restingRotation), player.isInHangarShipRoom ? Round.elevatorTransform : null).GetComponent<GrabbableObject>();
                    prop.hideFlags = HideFlags.None; spawned.Add(prop);
                    prop.isInShipRoom = prop.isInElevator = player.isInHangarShipRoom; prop.isInFactory = player.isInsideFactory;
                    RestoreCargo(prop, state);
                    // RestoreCargo runs before the network spawn. The prop then goes into
                    // restoredCargo so MakeSnapshot sends its state to clients.
                    prop.NetworkObject.Spawn();
                    restoredCargo[prop.NetworkObjectId] = prop;
                }
                // The spawned items stay only once the cleared cargo and the lower unpack count
                // are saved. If Change fails they are despawned, or destroyed if not yet spawned,
                // so the world matches the unchanged record.
                if (!Change(() => { record.Cargo.Clear(); record.Charges--; }))
                {
                    foreach (var prop in spawned) if (prop) { if (prop.IsSpawned) prop.NetworkObject.Despawn(); else UnityEngine.Object.Destroy(prop.gameObject); }
                    return;
                }
                changed = true; VaultPulse(player); Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Cargo unpacked. Unpacks left: " + record.Charges + "/3.");
            }
            catch (Exception e)
            {
                // An exception after the commit leaves the items and the saved record in place. An
                // exception before it removes every item spawned so far.
                if (changed) { Logger.LogWarning("Cargo was unpacked; follow-up synchronization will retry: " + e); Notice(player.actualClientId, "Cargo unpacked. Follow-up synchronization is pending."); return; }
                foreach (var prop in spawned) if (prop) { if (prop.IsSpawned) prop.NetworkObject.Despawn(); else UnityEngine.Object.Destroy(prop.gameObject); }
                Logger.LogWarning("Could not unpack cargo: " + e); Notice(player.actualClientId, "Unable to unpack this scrap. Cargo remains secured.");
            }
            return;
        }
        // Packing needs at least one unpack left and fewer than six stored items.
        if (record.Charges <= 0) { Notice(player.actualClientId, "The vault has no unpacks left and cannot accept more scrap."); return; }
        if (record.Cargo.Count >= 6) { Notice(player.actualClientId, "Vault full (6/6). Press Q to unpack."); return; }
        var target = VaultTarget(player);
        // Only loose scrap qualifies; targets that are held, held by an enemy, pocketed or not
        // scrap are refused.
        if (!target || !target.IsSpawned || target.isHeld || target.isHeldByEnemy || target.isPocketed || !target.itemProperties || !target.itemProperties.isScrap) { Notice(player.actualClientId, "Aim at loose scrap within reach."); return; }
        var desk = Company ? UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() : null;
        // Items already on the sale counter, or parented under the desk's object container, are
        // refused.
        if (desk && (desk.itemsOnCounter.Contains(target) || target.transform.IsChildOf(desk.deskObjectsContainer.transform))) { Notice(player.actualClientId, "Items submitted for sale cannot be packed."); return; }
        Cargo cargo;
        // State is captured before anything changes, so a capture failure leaves both the item and
        // the record untouched.
        try { cargo = CaptureCargo(target); } catch (Exception e) { Logger.LogWarning("Could not save scrap state: " + e); Notice(player.actualClientId, "Unable to save this scrap's state. The item was not removed."); return; }
        // Reverse lookup of the prop in live. When the prop is absent, FirstOrDefault yields a
        // default pair with key 0, and the record lookup is skipped.
        int delivered = live.FirstOrDefault(pair => pair.Value == target).Key;
        var deliveredRecord = delivered > 0 ? campaign.Find(delivered) : null;
        // Packing a delivered parcel item counts as collecting it. Its record is marked Claimed,
        // so ClearCollectedDraw below can close the draw.
        if (!Change(() => { record.Cargo.Add(cargo); if (deliveredRecord?.Kind == GearKind.CompanyReward) deliveredRecord.Claimed = true; })) return;
        // The scrap is despawned only after the change has been saved.
        target.NetworkObject.Despawn();
        ClearCollectedDraw();
        VaultPulse(player);
        Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Packed " + record.Cargo.Count + "/6. Cargo weight reduced by 75%.");
    }

    /// <summary>
    /// Plays the vault effect at the held item for all peers, going through Event so the host sees
    /// it too; does nothing when nothing is held.
    /// </summary>
    void VaultPulse(PlayerControllerB player)
    {
        var held = player.currentlyHeldObjectServer;
        if (held) Event(new NetEvent { Op = "VaultPulse", Point = P(held.transform.position) });
    }

    /// <summary>
    /// Casts a 4 m ray from the camera and checks the hits nearest first. It skips the player's own
    /// colliders, scan-node triggers, the held item, and triggers without a GrabbableObject. The
    /// first other hit decides, so a solid collider with no GrabbableObject returns null and blocks
    /// any item behind it.
    /// </summary>
    static GrabbableObject VaultTarget(PlayerControllerB player)
    {
        var camera = player.gameplayCamera.transform;
        int mask = Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Props", "PhysicsObject", "Default");
        foreach (var hit in Physics.RaycastAll(camera.position, camera.forward, 4f, mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(player.transform)) continue;
            if (hit.collider.isTrigger && hit.collider.GetComponentInParent<ScanNodeProperties>()) continue;
            var grabbed = hit.collider.GetComponentInParent<GrabbableObject>();
            if (grabbed == player.currentlyHeldObjectServer || hit.collider.isTrigger && !grabbed) continue;
            return grabbed;
        }
        return null;
    }

    /// <summary>
    /// Places the two wall anchors of a portal pair. Secondary use clears both anchors without
    /// spending the charge. An aim vector from the client must be finite and of unit length, with
    /// squared length within 0.05 of 1, or the request is dropped; without an aim vector the host
    /// uses its own view of the camera.
    /// </summary>
    void Rift(PlayerControllerB player, GearRecord record, bool secondary, Point aim)
    {
        if (record.Charges <= 0) return;
        if (secondary) { if (Change(() => record.A = record.B = null)) Broadcast(); return; }
        if (aim != null && (!Finite(aim) || Mathf.Abs(V(aim).sqrMagnitude - 1) > .05f)) return;
        var direction = aim == null ? player.gameplayCamera.transform.forward : V(aim).normalized;
        if (!TryRiftAnchor(player, direction, out var anchor))
        { Notice(player.actualClientId, "Aim at a clear upright wall with room for a full-height portal and a safe floor."); return; }
        // A is placed again when it is missing, invalid, or recorded on another level or map seed,
        // and B is cleared with it.
        if (record.A is null || !record.A.Valid || record.A.Level != anchor.Level || record.A.Seed != anchor.Seed)
        {
            if (Change(() => { record.A = anchor; record.B = null; })) { Broadcast(); Notice(player.actualClientId, "First wall anchor placed. Aim at another wall to link the passage."); }
            return;
        }
        // A second valid anchor goes into B. This spends the only charge, consumes the record and
        // opens the pair for 90 s of server time.
        if (!Change(() => { record.B = anchor; record.Charges = 0; record.Status = TokenStatus.Consumed; record.RiftUntil = Now + 90; }))
            return;
        Consume(player, player.currentlyHeldObjectServer);
        Broadcast(); CheckpointShip(); Notice(player.actualClientId, "Freight Rift active for 90 seconds.");
    }

    /// <summary>
    /// Reads the private ship room bounds, which may be a Collider or a Bounds value; any other
    /// result counts as outside the ship.
    /// </summary>
    static bool InShip(Vector3 point)
    {
        var bounds = AccessTools.Field(typeof(StartOfRound), "shipInnerRoomBounds")?.GetValue(Round);
        if (bounds is Collider collider) return collider.bounds.Contains(point);
        return bounds is Bounds b && b.Contains(point);
    }

    /// <summary>
    /// Converts a stored Point to world space. Flag 2 marks position and yaw as relative to the
    /// ship, so both pass through the ship transform; other points come back with their own
    /// coordinates. Null gives null.
    /// </summary>
    internal Point Resolve(Point point)
    {
        if (point is null) return null;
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
    /// Capsule test at the given feet position, using the player's controller size. It shrinks the
    /// radius by 0.045 (to at least 0.02) and ignores the player's own colliders. Example: height
    /// 2.5 and radius 0.4 give capsule ends 0.85 above and below the centre and a radius of 0.355.
    /// </summary>
    static bool Fits(PlayerControllerB player, Vector3 feet)
    {
        var controller = player.thisController;
        if (!controller) return false;
        float offset = Mathf.Max(0, controller.height * .5f - controller.radius);
        var center = feet + player.transform.rotation * controller.center;
        int mask = Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
        return !Physics.OverlapCapsule(center + Vector3.up * offset, center - Vector3.up * offset,
            Mathf.Max(.02f, controller.radius - .045f), mask, QueryTriggerInteraction.Ignore)
            .Any(c => c && !c.transform.IsChildOf(player.transform));
    }

    /// <summary>
    /// Host handler for a portal crossing from side 0 (A) or side 1 (B). The pair must be linked,
    /// unexpired, and on the current level and seed. The player must touch the entry portal within
    /// a 0.4 allowance and must not have travelled in the last second.
    /// </summary>
    void UseGate(PlayerControllerB player, int serial, int side)
    {
        var record = campaign.Find(serial);
        if (record is null || record.Kind != GearKind.FreightRift || record.RiftUntil <= Now || record.A is null || record.B is null || side is < 0 or > 1) return;
        if (record.A.Level != Round.currentLevelID || record.A.Seed != Round.randomMapSeed) return;
        var entry = Resolve(side == 0 ? record.A : record.B);
        var exit = Resolve(side == 0 ? record.B : record.A);
        if (!TouchesRift(player, entry, .4f) || lastTravel.TryGetValue(player.actualClientId, out var last) && Now - last < 1) return;
        // For wall portals the player must stand at least 0.05 in front of the wall and have a
        // clear line to the portal centre (1.55 up, 0.12 out). The eye position is shifted by the
        // same offset as the position RiftPlayerPosition reports.
        if ((entry.Flags & WallRiftFlag) != 0)
        {
            var normal = Quaternion.Euler(0, entry.Yaw, 0) * Vector3.forward;
            var position = RiftPlayerPosition(player);
            if (Vector3.Dot(position - V(entry), normal) < .05f ||
                Physics.Linecast(player.gameplayCamera.transform.position + position - player.transform.position,
                    V(entry) + Vector3.up * PortalView.CenterHeight + normal * .12f, RiftMask, QueryTriggerInteraction.Ignore))
                return;
        }
        if (!TryRiftExit(player, exit, out var destination))
        {
            // The obstruction notice goes to a player at most once every 2 s.
            if (!gateNotices.TryGetValue(player.actualClientId, out var lastNotice) || Now - lastNotice > 2)
            { gateNotices[player.actualClientId] = Now; Notice(player.actualClientId, "The other portal is obstructed."); }
            return;
        }
        lastTravel[player.actualClientId] = Now;
        // Keeps the player's angle relative to the entry and turns them out of the exit. Example:
        // entry yaw 0, player facing 180 (into the wall), exit yaw 90 gives 90 + 180 + 180 = 450,
        // which is 90, facing out of the exit.
        float yaw = exit.Yaw + Mathf.DeltaAngle(entry.Yaw, player.transform.eulerAngles.y) + 180;
        // Event runs Travel on the host right away and on clients when the event message arrives.
        Event(new NetEvent { Op = "Travel", Player = player.actualClientId, Point = P(destination, yaw, exit.Flags) });
    }

    /// <summary>
    /// Host cleanup of portal anchors. Every anchor is cleared while the ship is not landed; a
    /// linked pair is cleared once it expires; an anchor from another level or seed is cleared. The
    /// result is written with Save, not Change, and then broadcast.
    /// </summary>
    void UpdateRifts()
    {
        bool changed = false;
        foreach (var record in campaign.Gear)
            if (record.Kind == GearKind.FreightRift && record.A is not null && (!Landed || record.B != null && record.RiftUntil <= Now
                || record.A.Level != Round.currentLevelID || record.A.Seed != Round.randomMapSeed))
            { record.RiftUntil = 0; record.A = record.B = null; changed = true; }
        if (changed) { Save(); Broadcast(); }
    }
    /// <summary>
    /// Rebuilds portal views from the snapshot on host and clients. Side 0 shows as soon as A
    /// exists; side 1 shows only while the pair is unexpired. Missing or dead views are recreated,
    /// unwanted ones are disposed, and every remaining view follows its anchor.
    /// </summary>
    void UpdateGateModels()
    {
        var wanted = new HashSet<string>();
        if (snapshot != null && Landed)
            foreach (var rift in snapshot.Rifts)
            {
                if (rift.A == null || rift.A.Level != Round.currentLevelID || rift.A.Seed != Round.randomMapSeed) continue;
                for (int side = 0; side < 2; side++)
                {
                    var anchor = side == 0 ? rift.A : rift.B;
                    if (anchor == null || !anchor.Valid || side == 1 && rift.Until <= Now) continue;
                    string key = rift.Serial + ":" + side;
                    wanted.Add(key);
                    if (!gates.TryGetValue(key, out var portal) || !portal.Alive)
                    { portal?.Dispose(); gates[key] = new PortalView(this, rift.Serial, side, anchor); }
                    gates[key].Anchor = anchor;
                    gates[key].SetLink(rift.B != null, rift.Until, side == 0 ? rift.B : rift.A);
                }
            }
        foreach (var key in gates.Keys.Where(k => !wanted.Contains(k)).ToArray())
        { gates[key].Dispose(); gates.Remove(key); }
        foreach (var portal in gates.Values) portal.Follow();
    }
    /// <summary>
    /// Moves a player to a point in world coordinates on each peer that applies it. Flag 1 sets the
    /// factory state and flag 2 parents the player to the ship; all three physics parent fields are
    /// cleared first. The yaw passed to TeleportPlayer is made relative to the new parent, and
    /// carried items get the same factory and ship flags.
    /// </summary>
    internal static void Travel(PlayerControllerB player, Point point)
    {
        bool factory = (point.Flags & 1) != 0, ship = (point.Flags & 2) != 0;
        player.physicsParent = player.overridePhysicsParent = player.lastSyncedPhysicsParent = null;
        if (player.IsOwner) Round.CurrentPlayerPhysicsRegions.Clear();
        var parent = ship ? Round.elevatorTransform : Round.playersContainer;
        player.transform.SetParent(parent, true);
        player.parentedToElevatorLastFrame = ship;
        player.isInsideFactory = factory; player.isInElevator = player.isInHangarShipRoom = ship;
        player.ResetFallGravity();
        player.TeleportPlayer(V(point), true, point.Yaw - parent.eulerAngles.y);
        // Stores the synced server position in the new parent's space, which RiftPlayerPosition
        // reads for non-owners.
        player.serverPlayerPosition = player.thisPlayerBody.localPosition;
        foreach (var slotItem in player.ItemSlots)
            if (slotItem)
            {
                slotItem.isInFactory = factory;
                player.SetItemInElevator(ship, ship, slotItem);
            }
        if (player.ItemOnlySlot)
        {
            player.ItemOnlySlot.isInFactory = factory;
            player.SetItemInElevator(ship, ship, player.ItemOnlySlot);
        }
    }

    /// <summary>
    /// Starts a 30 s time stop, allowed once per DayKey (quota count, days left, level and seed).
    /// Besides freezeUntil in server time, the end is saved as UTC ticks in FreezeUtc, so Update
    /// can rebuild freezeUntil when it falls behind, for example after a session change resets it
    /// to 0.
    /// </summary>
    void Core(PlayerControllerB player, GearRecord record)
    {
        if (record.Charges <= 0) return;
        if (Frozen || campaign.CoreDay == DayKey) { Notice(player.actualClientId, "Time Stop has already been used on this landing."); return; }
        if (!Change(() => { record.Charges = 0; record.Status = TokenStatus.Consumed; campaign.CoreDay = DayKey; campaign.FreezeUtc = DateTime.UtcNow.AddSeconds(30).Ticks; }))
            return;
        freezeUntil = Now + 30;
        var pulse = player.gameplayCamera.transform.position + player.gameplayCamera.transform.forward;
        Consume(player, player.currentlyHeldObjectServer);
        // Applies the freeze on the host at once instead of waiting for the next Update.
        FreezeController.Tick();
        Event(new NetEvent { Op = "CorePulse", Point = P(pulse) });
        Broadcast(); CheckpointShip(); BroadcastNotice("Time Stop active. The day and all creatures are frozen for 30 seconds.");
    }

    /// <summary>
    /// A body can be revived when its owner is dead but still connected, it lies within 4 m
    /// (squared 16), it is neither held nor attached to anything through the reflected attachedTo
    /// field, the line from the user's chest is clear, and no living enemy of the two named types
    /// is within 2.5 m.
    /// </summary>
    bool CorpseReady(PlayerControllerB player, PlayerControllerB dead)
    {
        if (!dead || !dead.isPlayerDead || !dead.deadBody || !net.ConnectedClients.ContainsKey(dead.actualClientId)) return false;
        var body = dead.deadBody;
        if ((player.transform.position - body.transform.position).sqrMagnitude > 16) return false;
        if (AccessTools.Field(body.GetType(), "attachedTo")?.GetValue(body) is UnityEngine.Object attached && attached) return false;
        if (body.grabBodyObject && body.grabBodyObject.isHeld) return false;
        if (Physics.Linecast(player.transform.position + Vector3.up, body.transform.position + Vector3.up * .4f, Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
        return !UnityEngine.Object.FindObjectsOfType<EnemyAI>().Any(e => e && !e.isEnemyDead && (e.GetType().Name == "CadaverBloomAI" || e.GetType().Name == "AssimilatedEmployee") && Vector3.Distance(e.transform.position, body.transform.position) < 2.5f);
    }

    void BeginKit(PlayerControllerB player, GearRecord record)
    {
        if (record.Charges <= 0) return;
        // Picks the nearest body that can be revived. The channel must then be held for 5 s before
        // UpdateKitChannels finishes it.
        var target = Round.allPlayerScripts.Where(p => CorpseReady(player, p)).OrderBy(p => Vector3.Distance(p.deadBody.transform.position, player.transform.position)).FirstOrDefault();
        if (!target) { Notice(player.actualClientId, "Hold use near an available crewmate's body."); return; }
        kitChannels[player.actualClientId] = new KitChannel { Item = record.Serial, Target = target.actualClientId, Since = Now };
        Notice(player.actualClientId, "Charging Last Shift Kit. Keep holding use for five seconds.");
    }

    /// <summary>
    /// Host tick for kit channels. A channel ends when the user dies, enters a blocking state,
    /// stops holding that same kit, or the body no longer qualifies; after 5 s it completes.
    /// Looping over an array copy allows removal during the loop.
    /// </summary>
    void UpdateKitChannels()
    {
        if (!Landed) { kitChannels.Clear(); return; }
        foreach (var entry in kitChannels.ToArray())
        {
            var user = Player(entry.Key);
            var target = Player(entry.Value.Target, true);
            var held = user != null ? user.currentlyHeldObjectServer?.GetComponent<NagroItem>() : null;
            if (!user || user.isPlayerDead || user.inTerminalMenu || user.inVehicleAnimation || user.isClimbingLadder ||
                user.inSpecialInteractAnimation || !held || held.Serial != entry.Value.Item || !CorpseReady(user, target))
            { kitChannels.Remove(entry.Key); continue; }
            if (Now - entry.Value.Since < 5) continue;
            var record = campaign.Find(held.Serial);
            // The channel is removed before the remaining checks, so a failed revival needs a new
            // hold.
            kitChannels.Remove(entry.Key);
            if (record == null || record.Charges <= 0) continue;
            var feet = target.deadBody.transform.position;
            // Snaps the revival point onto any surface within 3 m below a point 1 m above the
            // body, 0.05 above the hit.
            if (Physics.Raycast(feet + Vector3.up, Vector3.down, out var hit, 3, Round.collidersAndRoomMaskAndDefault)) feet = hit.point + Vector3.up * .05f;
            if (!Fits(target, feet)) { Notice(entry.Key, "No safe space to revive this crewmate."); continue; }
            if (!Change(() => { record.Charges = 0; record.Status = TokenStatus.Consumed; })) continue;
            Consume(user, user.currentlyHeldObjectServer);
            Event(new NetEvent
            {
                Op = "Revive",
                Player = target.actualClientId,
                Point = P(feet, user.transform.eulerAngles.y, (user.isInsideFactory ? 1 : 0) | (InShip(feet) ? 2 : 0))
            });
            Broadcast(); CheckpointShip();
        }
    }

    /// <summary>
    /// Runs on each peer that applies a Revive event and does nothing for a living player. It
    /// brings a dead player back at the point with 40 health, clearing death, injury, sinking,
    /// animation, item and voice states before moving them with Travel.
    /// </summary>
    static void Revive(PlayerControllerB player, Point point)
    {
        if (!player.isPlayerDead) return;
        var body = player.deadBody;
        player.ResetPlayerBloodObjects(true);
        player.isPlayerDead = false; player.isPlayerControlled = true; player.enemyWaitingForBodyRagdoll = null; player.setPositionOfDeadPlayer = false;
        player.isClimbingLadder = player.clampLooking = player.inVehicleAnimation = player.overridePoisonValue = false;
        player.disableMoveInput = player.disableLookInput = player.disableInteract = false; player.thisController.enabled = true;
        player.health = 40; player.hasBeenCriticallyInjured = player.criticallyInjured = player.bleedingHeavily = false;
        player.isSinking = player.isUnderwater = false; player.sinkingValue = 0;
        player.activatingItem = player.twoHanded = player.inShockingMinigame = player.inSpecialInteractAnimation =
            player.freeRotationInInteractAnimation = player.disableSyncInAnimation = false;
        player.inAnimationWithEnemy = null; player.voiceMuffledByEnemy = false; player.holdingWalkieTalkie = player.speakingToWalkieTalkie = false;
        player.externalForceAutoFade = Vector3.zero; player.carryWeight = 1;
        player.overrideGameOverSpectatePivot = null; player.parentedToElevatorLastFrame = false;
        player.statusEffectAudio.Stop(); player.DisableJetpackControlsLocally(); player.DisablePlayerModel(player.gameObject, true, true);
        player.helmetLight.enabled = false; player.mapRadarDotAnimator.SetBool("dead", false); player.playerBodyAnimator.SetBool("Limp", false); player.Crouch(false);
        Travel(player, point);
        if (body)
        {
            var held = body.grabBodyObject;
            var carrier = held ? held.playerHeldBy : null;
            // On the host, a body carried in someone's inventory is first removed from it through
            // Consume.
            if (Instance && Instance.Server && carrier && held.IsSpawned && (carrier.ItemSlots.Contains(held) || carrier.ItemOnlySlot == held))
                Instance.Consume(carrier, held);
            // Only the server despawns the body's network object; each peer destroys the ragdoll.
            if (body.grabBodyObject && body.grabBodyObject.IsServer && body.grabBodyObject.IsSpawned) body.grabBodyObject.NetworkObject.Despawn();
            UnityEngine.Object.Destroy(body.gameObject);
        }
        player.deadBody = null;
        // Recounts living players from scratch and clears allPlayersDead.
        Round.livingPlayers = Round.allPlayerScripts.Count(p => p && p.isPlayerControlled && !p.isPlayerDead);
        Round.allPlayersDead = false;
        // Spectator, HUD and camera resets apply only on the revived player's own machine.
        if (player.IsOwner)
        {
            player.hasBegunSpectating = false; player.spectatedPlayerScript = null; player.hinderedMultiplier = 1; player.isMovementHindered = 0;
            player.sourcesCausingSinking = 0;
            HUDManager.Instance.RemoveSpectateUI(); HUDManager.Instance.gameOverAnimator.SetTrigger("revive"); HUDManager.Instance.UpdateHealthUI(40, false);
            HUDManager.Instance.SetCracksOnVisor(40); HUDManager.Instance.cadaverFilter = 0; HUDManager.Instance.audioListenerLowPass.enabled = false;
            Round.SetSpectateCameraToGameOverMode(false, player);
        }
        AccessTools.Method(typeof(StartOfRound), "UpdatePlayerVoiceEffects")?.Invoke(Round, null);
    }

    /// <summary>
    /// Restores the layers saved in counterLayers, skipping objects that were destroyed, and
    /// empties the table.
    /// </summary>
    void RestoreCounterLayers()
    {
        foreach (var entry in counterLayers) if (entry.Key) entry.Key.layer = entry.Value;
        counterLayers.Clear();
    }

    /// <summary>
    /// Local helper that lets the player pick up a token lying inside the sale desk trigger. It
    /// first restores any moved layers. Then, if the player is empty-handed at the company with a
    /// token within grab distance plus 0.5, it casts along the view, ignoring the desk's own
    /// colliders and scan nodes. When that hit is a loose token, the desk colliders move to layer 2
    /// until the next call, so grab raycasts that exclude layer 2 pass through them.
    /// CounterPickupPatch runs this just before the game's grab and hover checks.
    /// </summary>
    void UpdateCounterPickup()
    {
        RestoreCounterLayers();
        var player = Local;
        if (!player || player.isPlayerDead || player.currentlyHeldObjectServer || !Company || !Landed || snapshot == null || !net || net.SpawnManager == null) return;
        var camera = player.gameplayCamera.transform;
        if (!snapshot.Gear.Any(g => g.Kind <= (int)GearKind.SuperToken && net.SpawnManager.SpawnedObjects.TryGetValue(g.Object, out var o) && o &&
            Vector3.Distance(camera.position, o.transform.position) < player.grabDistance + .5f))
            return;
        var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
        if (!desk || !desk.triggerScript) return;
        var deskColliders = desk.triggerScript.GetComponentsInChildren<Collider>().Concat(new[] { desk.triggerCollider }).ToArray();
        int mask = Round.collidersAndRoomMaskAndDefault | 1 << 6 | 1 << 8 | 1 << 9 | 1 << 30;
        var hit = Physics.RaycastAll(camera.position, camera.forward, player.grabDistance, mask, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance).FirstOrDefault(h => !deskColliders.Contains(h.collider) && !h.collider.GetComponent<ScanNodeProperties>());
        var item = hit.collider ? hit.collider.GetComponent<NagroItem>() : null;
        if (!item || item.Kind > GearKind.SuperToken || !item.Prop || item.Prop.isHeld) return;
        foreach (var collider in deskColliders)
            if (collider && !counterLayers.ContainsKey(collider.gameObject))
            {
                counterLayers.Add(collider.gameObject, collider.gameObject.layer);
                collider.gameObject.layer = 2;
            }
    }

    /// <summary>
    /// Shortcuts to game singletons; each can be null outside a session.
    /// </summary>
    internal static PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
    internal static StartOfRound Round => StartOfRound.Instance;
    /// <summary>
    /// The round's active camera, falling back to the local player's gameplay camera and then to
    /// Camera.main.
    /// </summary>
    internal static Camera ViewCamera => !Round || !Round.activeCamera ? Local ? Local.gameplayCamera : Camera.main : Round.activeCamera;
    /// <summary>
    /// Network server time while a session is listening, otherwise unscaled local time; the
    /// deadlines that peers compare across the network use this clock.
    /// </summary>
    internal double Now => net && net.IsListening ? net.ServerTime.Time : Time.unscaledTime;
    internal bool Server => net && net.IsListening && net.IsServer;
    /// <summary>
    /// Company is true on the company level; CompanyLoaded also requires that scene to be loaded.
    /// </summary>
    internal bool Company => Round && Round.currentLevel && Round.currentLevel.sceneName == "CompanyBuilding";
    internal bool CompanyLoaded => Company && companyScene.IsValid() && companyScene.isLoaded;
    /// <summary>
    /// Landed excludes the ship phase and departure.
    /// </summary>
    internal bool Landed => Round && Round.shipHasLanded && !Round.inShipPhase && !Round.shipIsLeaving;
    internal float SoundVolume => NagroLoader.DrawVolume.Value;
    /// <summary>
    /// Frozen requires a listening session, so the freeze lapses when the session ends.
    /// </summary>
    internal bool Frozen => net && net.IsListening && Now < freezeUntil;
    internal ManualLogSource Logger => NagroLoader.Log;

    /// <summary>
    /// Builds the six custom items once, cloning the vanilla MetalSheet prefab for each kind. Each
    /// clone gets item id 62000 plus its kind index, zero value, weight 1.1 for the vault and 1.005
    /// otherwise, and save-data support. It then gains the NagroItem marker, its models and icon,
    /// and is registered through LethalLib. Throws if the template is missing.
    /// </summary>
    internal void RegisterItems()
    {
        // A filled slot 0 means registration is done; the time-freeze patches are installed only
        // on the first pass.
        if (definitions[0]) return;
        FreezeController.Install(NagroLoader.Patches);
        var template = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(x => x && x.name == "MetalSheet" && x.spawnPrefab && x.spawnPrefab.GetComponent<PhysicsProp>());
        if (!template) throw new InvalidOperationException("Vanilla PhysicsProp template is missing.");
        for (int index = 0; index < definitions.Length; index++)
        {
            var kind = (GearKind)index;
            string name = "Nagrodomad" + kind;
            var prefab = NetworkPrefabs.CloneNetworkPrefab(template.spawnPrefab, name);
            prefab.hideFlags = HideFlags.None;
            prefab.transform.localScale = Vector3.one;
            var item = UnityEngine.Object.Instantiate(template);
            item.name = name;
            item.itemName = Rules.GearNames[index];
            item.spawnPrefab = prefab;
            item.itemId = 62000 + index;
            item.isScrap = item.requiresBattery = item.itemIsTrigger = item.twoHanded = item.twoHandedAnimation = false;
            item.creditsWorth = item.minValue = item.maxValue = 0;
            // Only the kit uses hold-to-use and automatic use power.
            item.automaticallySetUsingPower = kind == GearKind.LastShiftKit;
            item.weight = kind == GearKind.GravityVault ? 1.1f : 1.005f;
            item.disallowUtilitySlot = item.itemSpawnsOnGround = item.canBeGrabbedBeforeGameStart = true;
            item.usableInSpecialAnimations = false;
            item.holdButtonUse = kind == GearKind.LastShiftKit;
            item.syncUseFunction = item.syncInteractLRFunction = false;
            // Turns on item save data, which SaveGearPatch and LoadGearPatch redirect to the
            // campaign serial.
            item.saveItemVariable = true;
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.positionOffset = new Vector3(.02f, -.02f, .07f);
            item.rotationOffset = Vector3.zero;
            // Tokens get an empty grab animation and the insert tooltip; each equipment kind gets
            // its own tooltips.
            if (kind <= GearKind.SuperToken) item.grabAnim = "";
            item.toolTips = kind <= GearKind.SuperToken ? ["Insert into Prize-O-Matic : [E]"]
                : kind == GearKind.LastShiftKit ? ["Revive crewmate : [Hold LMB]", "Carry for automatic revival after death"]
                : kind == GearKind.FreightRift ? ["Place portal on wall : [LMB]", "Clear first anchor : [Q]"]
                : kind == GearKind.GravityVault ? ["Pack scrap (0/6) : [LMB]", "Unpack cargo (3/3 left) : [Q]"]
                : ["Stop time for 30 seconds : [LMB]"];
            var prop = prefab.GetComponent<GrabbableObject>();
            prop.itemProperties = item;
            prop.grabbable = true;
            prop.useCooldown = .2f;
            prefab.tag = "PhysicsProp";
            var nagro = prefab.AddComponent<NagroItem>();
            nagro.Kind = kind;
            nagro.Weight = item.weight;
            if (kind <= GearKind.SuperToken) prefab.AddComponent<TokenPose>();
            Models.BuildItem(prefab, kind, item);
            // Indices 0 and 1 are the two token kinds with their own icon names; the other kinds
            // use their kind name.
            var icon = Models.Texture(index < 2 ? (index == 0 ? "RewardToken" : "SuperToken") + "-Icon.png" : kind + "-Icon.png");
            item.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
            Items.RegisterItem(item);
            definitions[index] = item;
            Logger.LogInfo("Registered " + item.itemName);
        }
    }

    /// <summary>
    /// Host spawn for a campaign record. Parcel rewards use the installed item whose display name
    /// matches and whose prefab name has the expected prefix; other kinds use the registered
    /// definition. The prop gets the record's serial, zero scrap value and a full battery when one
    /// is required, and is entered in live. Throws when the definition is unavailable.
    /// </summary>
    internal GrabbableObject Spawn(GearRecord record, Vector3 position, bool ship, bool inside)
    {
        var item = record.Kind == GearKind.CompanyReward ? CompanyItem(record.External) : definitions[(int)record.Kind];
        if (!item || !item.spawnPrefab) throw new InvalidOperationException("Reward definition unavailable.");
        var prop = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.Euler(item.restingRotation), ship ? Round.elevatorTransform : null).GetComponent<GrabbableObject>();
        prop.hideFlags = HideFlags.None;
        if (prop.GetComponent<NagroItem>() is { } nagro) nagro.Serial = record.Serial;
        prop.isInShipRoom = prop.isInElevator = ship;
        prop.isInFactory = inside;
        prop.SetScrapValue(0);
        if (item.requiresBattery) prop.insertedBattery = new Battery(false, 1);
        prop.NetworkObject.Spawn();
        live[record.Serial] = prop;
        return prop;
    }

    /// <summary>
    /// Adopts equipment found without a campaign record (Serial 0) by creating a claimed record and
    /// stamping its serial onto the prop. Only equipment kinds below CompanyReward qualify, and
    /// only when the prefab is this runtime's own definition. Returns false otherwise, or when the
    /// save fails.
    /// </summary>
    bool RegisterExternalGear(NagroItem item)
    {
        if (!item || item.Serial != 0 || item.Kind <= GearKind.SuperToken || item.Kind >= GearKind.CompanyReward ||
            !item.Prop || !item.Prop.IsSpawned || !definitions[(int)item.Kind] || !item.Prop.itemProperties ||
            item.Prop.itemProperties.spawnPrefab != definitions[(int)item.Kind].spawnPrefab) return false;
        GearRecord record = null;
        if (!Change(() => { record = campaign.Add(item.Kind); record.Claimed = true; })) return false;
        item.Serial = record.Serial;
        live[record.Serial] = item.Prop;
        Logger.LogInfo("Registered externally spawned equipment: " + item.Kind + ", serial " + item.Serial);
        return true;
    }

    /// <summary>
    /// Finds a parcel item by display name among items whose prefab name starts with the expected
    /// prefix; null when none is installed.
    /// </summary>
    Item CompanyItem(string name) => Round?.allItemsList?.itemsList.FirstOrDefault(i => i && i.itemName == name &&
        i.spawnPrefab && i.spawnPrefab.name.StartsWith("Galtavo", StringComparison.Ordinal));

    /// <summary>
    /// Host removal of a used item from a player's inventory. The event goes to clients with the
    /// slot (-1 for ItemOnlySlot), the network id and the carry weight, and then the host applies
    /// it itself. Throws when the prop is not in that player's inventory.
    /// </summary>
    internal void Consume(PlayerControllerB player, GrabbableObject prop)
    {
        int slot = Array.IndexOf(player.ItemSlots, prop);
        if (slot < 0 && player.ItemOnlySlot != prop) throw new InvalidOperationException("Reward item is not in the player's inventory.");
        var value = new NetEvent { Op = "Consume", Player = player.actualClientId, Object = prop.NetworkObjectId, Slot = slot, Weight = CarryWeight(prop) };
        SendEvent(value);
        RemoveFromHands(player, value);
    }

    /// <summary>
    /// Applies a Consume event on any peer. A slot outside -1..length-1 is ignored, and so is an
    /// event whose slot now holds a different object.
    /// </summary>
    static void RemoveFromHands(PlayerControllerB player, NetEvent value)
    {
        if (player.ItemSlots == null || value.Slot < -1 || value.Slot >= player.ItemSlots.Length) return;
        var held = value.Slot == -1 ? player.ItemOnlySlot : player.ItemSlots[value.Slot];
        if (held && held.NetworkObjectId != value.Object) return;
        // An ItemOnlySlot item counts as in hand when it is the currently held object; a normal
        // slot counts when it is the selected slot.
        bool handsHeld = value.Slot == -1 ? held && player.currentlyHeldObjectServer == held : player.currentItemSlot == value.Slot;
        if (handsHeld)
        {
            player.isHoldingObject = player.twoHanded = player.twoHandedAnimation = player.activatingItem = false;
            if (held && player.IsOwner) held.DiscardItemOnClient();
            player.currentlyHeldObjectServer = null;
            if (player.playerBodyAnimator) { player.playerBodyAnimator.SetBool("cancelHolding", true); player.playerBodyAnimator.SetTrigger("Throw"); }
            if (player.IsOwner && HUDManager.Instance)
            {
                HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                HUDManager.Instance.ClearControlTips();
            }
        }
        if (value.Slot == -1) player.ItemOnlySlot = null; else player.ItemSlots[value.Slot] = null;
        // Removes the item's extra weight, clamped to 1..10. Example: carry 1.6 minus (1.1 - 1)
        // gives 1.5.
        player.carryWeight = Mathf.Clamp(player.carryWeight - (value.Weight - 1), 1, 10);
        if (player.IsOwner && HUDManager.Instance)
        {
            if (value.Slot == -1) HUDManager.Instance.itemOnlySlotIcon.enabled = false; else HUDManager.Instance.itemSlotIcons[value.Slot].enabled = false;
        }
        // Only the server despawns the item; clients just clear the slot.
        if (held && held.IsServer && held.IsSpawned) held.NetworkObject.Despawn();
    }

    /// <summary>
    /// Host checkpoint through the game's ship save. Items outside the ship, and not held by
    /// someone inside it, are marked deactivated during the reflected SaveItemsInShip call. The
    /// finally block restores them even if the call throws, and items that were already deactivated
    /// stay as they were.
    /// </summary>
    internal void CheckpointShip()
    {
        if (!Server || !GameNetworkManager.Instance || !Round) return;
        var outside = new List<GrabbableObject>();
        try
        {
            foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (!item.isInShipRoom && !(item.playerHeldBy && item.playerHeldBy.isInHangarShipRoom) && !item.deactivated)
                { item.deactivated = true; outside.Add(item); }
            AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip").Invoke(GameNetworkManager.Instance, null);
        }
        finally { foreach (var item in outside) if (item) item.deactivated = false; }
    }

    /// <summary>
    /// Carry weight that CarryPatch uses in place of itemProperties.weight. A vault weighs its
    /// synced NagroItem.Weight, at least 1.1. Other items use the CarryWeight of the named external
    /// plugin type when one is found, else their own item weight. A null prop weighs 1.
    /// </summary>
    internal static float CarryWeight(GrabbableObject prop)
    {
        if (!prop) return 1;
        var item = prop.GetComponent<NagroItem>();
        if (item && item.Kind == GearKind.GravityVault) return Mathf.Max(1.1f, item.Weight);
        companyWeight ??= AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("PrzedmiotyKompanii.CompanyItemsPlugin", false))
            .FirstOrDefault(t => t != null) is { } type && AccessTools.Method(type, "CarryWeight") is { } method ? (Func<GrabbableObject, float>)Delegate.CreateDelegate(typeof(Func<GrabbableObject, float>), method) : null;
        return companyWeight == null ? prop.itemProperties.weight : companyWeight(prop);
    }

    /// <summary>
    /// A vault weighs 1.1 plus a quarter of each stored item's weight above 1, capped at 10.
    /// Example: stored weights 1.4 and 2.0 add (0.4 + 1.0) * 0.25 = 0.35, giving 1.45. Other kinds
    /// report 1.005.
    /// </summary>
    static float VaultWeight(GearRecord record) => record.Kind != GearKind.GravityVault ? 1.005f :
        (float)Math.Min(10, 1.1 + record.Cargo.Sum(c => Math.Max(0, c.Weight - 1)) * .25);

    /// <summary>
    /// Redraws the vault's control tips from the synced counts, but only for the owner holding it
    /// in hand. With no unpacks left, the pack tip reads as depleted.
    /// </summary>
    internal static void VaultTips(NagroItem item)
    {
        if (!item || item.Kind != GearKind.GravityVault || !item.Prop || !HUDManager.Instance) return;
        var user = item.Prop.playerHeldBy;
        if (!user || !user.IsOwner || user.currentlyHeldObjectServer != item.Prop || item.Prop.isPocketed) return;
        HUDManager.Instance.ChangeControlTipMultiple([item.Unpacks > 0 ? "Pack scrap (" + item.CargoCount + "/6) : [LMB]" : "Vault depleted (0 unpacks left)",
            "Unpack cargo (" + item.Unpacks + "/3 left) : [Q]"], true, item.Prop.itemProperties);
    }

    /// <summary>
    /// Clears hide flags on a zero-value parcel item in a valid scene whose prefab has the expected
    /// prefix and whose display name is a known parcel name; any other prop is left alone.
    /// </summary>
    static void RestoreParcelFlags(GrabbableObject prop)
    {
        var item = prop ? prop.itemProperties : null;
        if (!prop || prop.scrapValue != 0 || !prop.gameObject.scene.IsValid() || !item || !item.spawnPrefab ||
            !item.spawnPrefab.name.StartsWith("Galtavo", StringComparison.Ordinal) || !Rules.CompanyNames.Contains(item.itemName)) return;
        prop.gameObject.hideFlags = HideFlags.None;
    }

    /// <summary>
    /// Registers message handlers for the current NetworkManager. The host listens for requests and
    /// disconnects; clients listen for state, state fragments and events.
    /// </summary>
    void Bind()
    {
        messages = net.CustomMessagingManager;
        if (Server)
        {
            messages.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
            net.OnClientDisconnectCallback += ForgetClient;
        }
        else
        {
            messages.RegisterNamedMessageHandler(StateMessage, ReceiveState);
            messages.RegisterNamedMessageHandler(StateFragmentMessage, ReceiveStateFragment);
            messages.RegisterNamedMessageHandler(EventMessage, ReceiveEvent);
        }
    }

    /// <summary>
    /// Drops all per-client state of a disconnected client, including its identity and any pending
    /// automatic revival.
    /// </summary>
    void ForgetClient(ulong client)
    {
        identities.Remove(client); holds.Remove(client); leverHolds.Remove(client); lastRequest.Remove(client);
        kitChannels.Remove(client); lastGearUse.Remove(client); lastTravel.Remove(client); gateNotices.Remove(client);
        autoRevives.Remove(client);
    }

    /// <summary>
    /// Clears portal views, effects, pending revivals, fragment assembly and per-client tables, and
    /// restores counter layers. When messaging is bound it also unregisters every handler;
    /// otherwise it stops after the clearing.
    /// </summary>
    void Unbind()
    {
        ResetAutomaticRevival();
        foreach (var portal in gates.Values) portal.Dispose();
        gates.Clear(); lastGearUse.Clear(); lastTravel.Clear(); gateNotices.Clear(); nextAutomaticGate = automaticGateCooldown = 0;
        GearEffects.Clear();
        restoredCargo.Clear(); cargoMetadata.Clear(); RestoreCounterLayers(); incomingSnapshot.Reset(); identities.Clear(); kitChannels.Clear(); lastRequest.Clear(); holds.Clear(); leverHolds.Clear();
        if (net) net.OnClientDisconnectCallback -= ForgetClient;
        if (messages == null) return;
        messages.UnregisterNamedMessageHandler(RequestMessage);
        messages.UnregisterNamedMessageHandler(StateMessage);
        messages.UnregisterNamedMessageHandler(StateFragmentMessage);
        messages.UnregisterNamedMessageHandler(EventMessage);
        messages = null;
    }


    /// <summary>
    /// Reads one string from a message, or returns null. The byte length is checked first against
    /// two bytes per character plus 16, so oversized buffers are refused before decoding. The
    /// decoded text must then be at most max characters, and any read error gives null.
    /// </summary>
    static string Read(FastBufferReader reader, int max)
    {
        if (reader.Length < 4 || reader.Length > max * 2 + 16) return null;
        try
        {
            reader.ReadValueSafe(out string json, false);
            return json != null && json.Length <= max ? json : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Serializes a value and sends it to one client, or to every connected client except the host.
    /// Nothing is sent when not listening or when the target is the host itself. State over 60000
    /// characters is split by SnapshotAssembly into fragment messages and refused above 2000000;
    /// any other message over 60000 is dropped with an error.
    /// </summary>
    void Packet(string name, object value, ulong? target = default)
    {
        if (messages == null || !net || !net.IsListening || target == net.LocalClientId) return;
        string json = JsonConvert.SerializeObject(value, JsonSettings);
        if (name == StateMessage && json.Length > 60000)
        {
            if (json.Length > SnapshotAssembly.MaximumCharacters) { Logger.LogError("Reward snapshot exceeded the transfer limit."); return; }
            // Each fragment re-enters Packet under the fragment name, so it takes the plain send
            // path below.
            foreach (var fragment in SnapshotAssembly.Split(json, ((Snapshot)value).Revision))
                Packet(StateFragmentMessage, fragment, target);
            return;
        }
        if (json.Length > 60000) { Logger.LogError("Reward network snapshot exceeded its limit."); return; }
        // Two bytes per character plus 16 matches the bound that Read checks on the receiving
        // side.
        using (var writer = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp))
        {
        writer.WriteValueSafe(json, false);
        if (target is { } destination) messages.SendNamedMessage(name, destination, writer, NetworkDelivery.ReliableFragmentedSequenced);
        else foreach (var client in net.ConnectedClientsIds) if (client != net.LocalClientId) messages.SendNamedMessage(name, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    /// <summary>
    /// On the host the request is handled directly under its own client id; clients send it to
    /// server id 0.
    /// </summary>
    internal void Send(Request request)
    {
        if (Server) HandleRequest(net.LocalClientId, request);
        else Packet(RequestMessage, request, 0UL);
    }

    /// <summary>
    /// Accepts requests only from connected clients, at most 1024 characters, with protocol 1;
    /// malformed JSON is logged and dropped.
    /// </summary>
    void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        if (!Server || !net.ConnectedClients.ContainsKey(sender)) return;
        var json = Read(reader, 1024);
        if (json == null) return;
        try
        {
            var request = JsonConvert.DeserializeObject<Request>(json, JsonSettings);
            if (request is { Protocol: 1 }) HandleRequest(sender, request);
        }
        catch (Exception e) { Logger.LogWarning("Rejected malformed request: " + e.Message); }
    }

    /// <summary>
    /// Host request dispatcher. hello registers the sender's identity and replies with state, and
    /// hold-cancel clears pending holds. Every other operation needs a loaded campaign, a landed
    /// ship and a living player who is not in the terminal, a vehicle, a ladder or a special
    /// animation.
    /// </summary>
    internal void HandleRequest(ulong sender, Request request)
    {
        if (!Server || request is null || request.Protocol != 1 || !net.ConnectedClients.ContainsKey(sender)) return;
        if (request.Op == "hello")
        {
            // At most one hello per 0.5 s per client.
            if (lastRequest.TryGetValue(sender, out var previous) && Now - previous < .5) return;
            lastRequest[sender] = Now;
            // An identity is taken once per client. It must parse as a 32-digit GUID, is stored in
            // lowercase "N" form, and is ignored when another client already holds it.
            if (!identities.ContainsKey(sender) && Guid.TryParseExact(request.Identity, "N", out var parsed))
            {
                string identity = parsed.ToString("N");
                if (!identities.ContainsValue(identity)) identities.Add(sender, identity);
            }
            if (Ready()) Broadcast(sender);
            return;
        }
        if (request.Op == "hold-cancel") { holds.Remove(sender); leverHolds.Remove(sender); return; }
        if (!Ready()) return;
        var player = Player(sender);
        if (!player || player.isPlayerDead || player.inTerminalMenu || player.inVehicleAnimation || player.isClimbingLadder || player.inSpecialInteractAnimation || !Landed) return;
        if (request.Op == "gate")
        {
            UseGate(player, request.Serial, request.Side);
            return;
        }
        if (request.Op == "secondary") { UseGear(player, request.Object, true, false); return; }
        if (request.Op == "gear") { UseGear(player, request.Object, false, request.Release, request.Aim); return; }
        // Machine operations need the machine to exist while at the company.
        if (world == null || !Company) return;
        bool lever = request.Op is "lever-hold" or "pull";
        // Lever requests must come from within 4 m (squared 16) of the lever; the others from
        // within 4 m of the insert point.
        if ((player.transform.position - (lever ? world.LeverPoint : world.InteractionPoint)).sqrMagnitude > 16) return;
        if (request.Op == "lever-hold")
        { if (campaign.Draw is not { AwaitingLever: true }) return; holds.Remove(sender); leverHolds[sender] = Now; return; }
        if (request.Op == "pull")
        {
            // The pull must come 0.45 to 20 s after its hold; the hold is used up once the timing
            // passes.
            if (!leverHolds.TryGetValue(sender, out var since) || Now - since < .45 || Now - since > 20) return;
            leverHolds.Remove(sender); PullLever(player);
            return;
        }
        if (request.Op == "hold")
        { if (campaign.Draw != null) return; leverHolds.Remove(sender); holds[sender] = Now; return; }
        // Insert must come 0.65 to 20 s after its hold; the hold is used up once the timing
        // passes.
        if (request.Op != "insert" || !holds.TryGetValue(sender, out var started) || Now - started < .65 || Now - started > 20) return;
        holds.Remove(sender);
        Insert(player, request.Object);
    }

    /// <summary>
    /// Builds the next host snapshot with a new revision. Gear lists props in live that are still
    /// spawned and have a record. Rifts lists anchors that are valid and either unlinked or
    /// unexpired. Values carry the captured state and scrap value of props unpacked from vaults;
    /// entries whose prop is gone are pruned here, and a failed capture skips only that prop.
    /// </summary>
    Snapshot MakeSnapshot()
    {
        var value = new Snapshot
        {
            Campaign = campaign.Id,
            Revision = ++revision,
            Company = world != null && world.Alive && CompanyLoaded,
            Machine = world != null && world.Alive ? P(world.Position, world.Yaw) : null,
            Draw = campaign.Draw,
            Receipt = campaign.Receipt,
            FreezeUntil = freezeUntil
        };
        foreach (var pair in live)
            if (pair.Value && pair.Value.IsSpawned && campaign.Find(pair.Key) is { } gear)
                value.Gear.Add(new GearState
                {
                    Object = pair.Value.NetworkObjectId,
                    Serial = pair.Key,
                    Kind = (int)gear.Kind,
                    Unpacks = gear.Charges,
                    CargoCount = gear.Cargo.Count,
                    Weight = VaultWeight(gear),
                    Ship = pair.Value.isInShipRoom,
                    Elevator = pair.Value.isInElevator,
                    Inside = pair.Value.isInFactory
                });
        foreach (var rift in campaign.Gear.Where(g => g.Kind == GearKind.FreightRift && g.A is not null))
            if (rift.A.Valid && (rift.B == null || rift.RiftUntil > Now))
                value.Rifts.Add(new RiftState { Serial = rift.Serial, A = rift.A, B = rift.B, Until = rift.RiftUntil });
        foreach (var entry in restoredCargo.ToArray())
            if (entry.Value && entry.Value.IsSpawned)
                try { value.Values.Add(new ValueState { Object = entry.Key, Value = entry.Value.scrapValue, State = CaptureCargo(entry.Value) }); }
                catch (Exception e) { Logger.LogWarning("Could not synchronize unpacked scrap: " + e.Message); }
            else restoredCargo.Remove(entry.Key);
        return value;
    }

    /// <summary>
    /// Host only: rebuilds the snapshot, sends it to one client or to all, and refreshes the host's
    /// own portal views from it.
    /// </summary>
    internal void Broadcast(ulong? target = default)
    {
        if (!Server || campaign == null) return;
        snapshot = MakeSnapshot();
        Packet(StateMessage, snapshot, target);
        UpdateGateModels();
    }

    /// <summary>
    /// Clients accept state only from server id 0, at most 60000 characters.
    /// </summary>
    void ReceiveState(ulong sender, FastBufferReader reader)
    {
        if (Server || sender != 0) return;
        var json = Read(reader, 60000);
        if (json == null) return;
        try { AcceptState(json); }
        catch (Exception e) { Logger.LogWarning("Rejected invalid reward state: " + e.Message); }
    }

    /// <summary>
    /// Fragments are assembled against the revision already held; on any error the partial assembly
    /// is thrown away.
    /// </summary>
    void ReceiveStateFragment(ulong sender, FastBufferReader reader)
    {
        if (Server || sender != 0) return;
        var json = Read(reader, 60000);
        if (json == null) return;
        try
        {
            var fragment = JsonConvert.DeserializeObject<SnapshotFragment>(json, JsonSettings);
            if (incomingSnapshot.Add(fragment, snapshot?.Revision ?? 0) is { } complete) AcceptState(complete);
        }
        catch (Exception e) { incomingSnapshot.Reset(); Logger.LogWarning("Rejected invalid snapshot fragment: " + e.Message); }
    }

    /// <summary>
    /// Checks and installs a host snapshot on a client. It is refused when the protocol differs, a
    /// list is missing or holds more than 20000 entries, it is older than the assembly in progress,
    /// or, for the same campaign id, it is not newer than the current one; a different campaign id
    /// accepts any revision. Field values must then pass: finite points and times, serials of at
    /// least 1, kinds 0 to 6, weights of at least 1, unpack counts 0 to 3 and cargo counts 0 to 6.
    /// </summary>
    void AcceptState(string json)
    {
        var next = JsonConvert.DeserializeObject<Snapshot>(json, JsonSettings);
        if (next == null || next.Protocol != 1 || next.Gear == null || next.Gear.Count > 20000 ||
            next.Rifts == null || next.Rifts.Count > 20000 || next.Values == null || next.Values.Count > 20000 ||
            next.Revision < incomingSnapshot.Revision || snapshot != null && snapshot.Campaign == next.Campaign && next.Revision <= snapshot.Revision) return;
        if (next.Machine != null && !Finite(next.Machine)) return;
        if (double.IsNaN(next.FreezeUntil) || double.IsInfinity(next.FreezeUntil) || next.Gear.Any(g => g == null || g.Serial < 1 || g.Kind is < 0 or > 6 || float.IsNaN(g.Weight) || float.IsInfinity(g.Weight) ||
            g.Weight < 1 || g.Unpacks is < 0 or > 3 || g.CargoCount is < 0 or > 6) || next.Values.Any(v => v == null) ||
            next.Rifts.Any(r => r == null || !Finite(r.A) || r.B != null && !Finite(r.B) || double.IsNaN(r.Until) || double.IsInfinity(r.Until)))
            return;
        incomingSnapshot.Reset();
        snapshot = next;
        freezeUntil = next.FreezeUntil;
        // Applies the new state right away: builds or removes the machine, then syncs object data
        // and portals.
        EnsureCompanyWorld(); ApplyMetadata(); UpdateGateModels();
    }

    /// <summary>
    /// Syncs per-object data from the snapshot, each frame from Update and after each accepted
    /// state, on host and clients. On clients, unpacked scrap state is restored once per prop
    /// instance, and scrap value is kept equal to the host's.
    /// </summary>
    void ApplyMetadata()
    {
        if (snapshot == null || !net || net.SpawnManager == null) return;
        foreach (var value in snapshot.Values)
            if (net.SpawnManager.SpawnedObjects.TryGetValue(value.Object, out var obj))
            {
                var prop = obj.GetComponent<GrabbableObject>();
                if (prop) prop.gameObject.hideFlags = HideFlags.None;
                if (!Server && prop && value.State != null && (!cargoMetadata.TryGetValue(value.Object, out var restored) || restored != prop))
                    try { RestoreCargo(prop, value.State); cargoMetadata[value.Object] = prop; }
                    catch (Exception e) { Logger.LogWarning("Could not restore scrap state: " + e.Message); }
                if (!Server && prop && prop.scrapValue != value.Value) prop.SetScrapValue(value.Value);
            }
        // Gear props are forced to zero scrap value. Clients copy location flags only for items
        // that nobody holds.
        foreach (var gearState in snapshot.Gear)
            if (net.SpawnManager.SpawnedObjects.TryGetValue(gearState.Object, out var obj))
            {
                var prop = obj.GetComponent<GrabbableObject>();
                if (!prop) continue;
                prop.gameObject.hideFlags = HideFlags.None;
                if (!Server && !prop.isHeld)
                {
                    prop.isInShipRoom = gearState.Ship; prop.isInElevator = gearState.Elevator; prop.isInFactory = gearState.Inside;
                }
                if (prop.scrapValue != 0) prop.SetScrapValue(0);
                var nagro = prop.GetComponent<NagroItem>();
                if (nagro)
                {
                    // A held vault shifts its carrier's weight by the change in vault weight
                    // before the new weight is stored. Example: carry 2.0 with the vault going
                    // from 1.1 to 1.45 gives 2.35.
                    if (nagro.Kind == GearKind.GravityVault && prop.isHeld && prop.playerHeldBy)
                        prop.playerHeldBy.carryWeight = Mathf.Clamp(prop.playerHeldBy.carryWeight + gearState.Weight - nagro.Weight, 1, 10);
                    nagro.Serial = gearState.Serial; nagro.Weight = gearState.Weight;
                    bool changed = nagro.Unpacks != gearState.Unpacks || nagro.CargoCount != gearState.CargoCount;
                    nagro.Unpacks = gearState.Unpacks; nagro.CargoCount = gearState.CargoCount;
                    // Tips are redrawn only when the counts changed.
                    if (changed) VaultTips(nagro);
                }
            }
    }

    /// <summary>
    /// Event applies the event locally and then sends it to clients; SendEvent only sends it.
    /// </summary>
    void SendEvent(NetEvent value, ulong? target = default) => Packet(EventMessage, value, target);
    void Event(NetEvent value) { ApplyEvent(value); SendEvent(value); }

    /// <summary>
    /// Clients accept events only from server id 0, at most 2048 characters, with protocol 1.
    /// </summary>
    void ReceiveEvent(ulong sender, FastBufferReader reader)
    {
        if (Server || sender != 0) return;
        var json = Read(reader, 2048);
        if (json == null) return;
        try { if (JsonConvert.DeserializeObject<NetEvent>(json, JsonSettings) is { Protocol: 1 } value) ApplyEvent(value); }
        catch (Exception e) { Logger.LogWarning("Rejected reward event: " + e.Message); }
    }

    /// <summary>
    /// Applies a host event. MachineCue plays only from 0.5 s before to 6 s after its At time.
    /// Notice shows for the named client, or for everyone when Player is ulong.MaxValue. CrewWipe
    /// lets a client start its own ship departure when the campaign id matches, is empty, or no
    /// state is known yet. Events about a player accept dead players too.
    /// </summary>
    void ApplyEvent(NetEvent value)
    {
        if (value.Op == "MachineCue")
        {
            if (world != null && !string.IsNullOrEmpty(value.Key) && Now - value.At >= -.5 && Now - value.At < 6)
                world.Cue(value.Text, value.Key, value.At);
            return;
        }
        if (value.Op == "Notice")
        {
            if (value.Player == ulong.MaxValue || net && value.Player == net.LocalClientId) HUDManager.Instance?.DisplayTip("Prize-O-Matic", value.Text, false, false, "LC_Tip1");
            return;
        }
        if (value.Op == "CorePulse" && value.Point != null && Finite(value.Point)) { GearEffects.CorePulse(V(value.Point), SoundVolume); return; }
        if (value.Op == "VaultPulse" && value.Point != null && Finite(value.Point)) { GearEffects.EquipmentPulse(V(value.Point), false); return; }
        if (value.Op == "CrewWipe") { if (!Server && (snapshot == null || string.IsNullOrEmpty(value.Text) || value.Text == snapshot.Campaign)) crewWipeAllowed = true; return; }
        var player = Player(value.Player, true);
        if (!player) return;
        if (value.Op == "Consume") RemoveFromHands(player, value);
        else if (value.Op == "Travel" && value.Point != null && Finite(value.Point))
        {
            Travel(player, value.Point);
            if (player.IsOwner)
            {
                automaticGateCooldown = Time.unscaledTime + 1;
                AccessTools.Field(typeof(PlayerControllerB), "walkForce")?.SetValue(player, Vector3.zero);
            }
        }
        else if (value.Op == "Revive" && value.Point != null && Finite(value.Point))
        {
            // Reviving a player drops any pending automatic revival and withdraws the crew-wipe
            // permission.
            autoRevives.Remove(value.Player);
            crewWipeAllowed = false;
            Revive(player, value.Point);
            GearEffects.EquipmentPulse(V(value.Point) + Vector3.up * .9f, true);
        }
    }

    /// <summary>
    /// A point is usable when its yaw and coordinates are finite and each coordinate lies within
    /// ±100000; null fails.
    /// </summary>
    static bool Finite(Point p) => p != null && !float.IsNaN(p.Yaw) && !float.IsInfinity(p.Yaw) && !float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsNaN(p.Z) && !float.IsInfinity(p.X) && !float.IsInfinity(p.Y) && !float.IsInfinity(p.Z) && Math.Abs(p.X) < 100000 && Math.Abs(p.Y) < 100000 && Math.Abs(p.Z) < 100000;

    /// <summary>
    /// Host timing of the machine's voice cues; everything resets when the machine or the landing
    /// goes away. When a counter attack ends, a post-attack cue follows 0.9 s later once the desk
    /// is idle. Idle cues need their scheduled time, the setting turned on, no draw and an idle
    /// desk. They play only with a living player within 5.5 m (squared 30.25); otherwise the next
    /// try comes in 5 s.
    /// </summary>
    void UpdateMachinePersonality()
    {
        if (world == null || !CompanyLoaded || !Landed)
        { ambientWorld = null; ambientDesk = null; observedAttack = false; postAttackDue = 0; return; }
        // The desk is looked up again whenever the machine changed or the cached desk was
        // destroyed.
        if (!ReferenceEquals(ambientWorld, world) || !ambientDesk) ambientDesk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
        var desk = ambientDesk;
        if (!ReferenceEquals(ambientWorld, world))
        {
            ambientWorld = world;
            // An attack already running when the machine appears counts as observed, so its end
            // still gets the post-attack cue.
            observedAttack = desk && desk.attacking;
            postAttackDue = 0;
            nextMachineIdle = NextIdle();
        }
        if (desk && desk.attacking) { observedAttack = true; postAttackDue = 0; }
        else if (observedAttack) { observedAttack = false; postAttackDue = Now + .9; nextMachineIdle = NextIdle(); }
        if (postAttackDue > 0 && Now >= postAttackDue && desk && !desk.attacking && !desk.inGrabbingObjectsAnimation)
        {
            postAttackDue = 0;
            int cue = Different(3, lastPost); lastPost = cue;
            MachineCue("post" + cue);
        }
        if (Now < nextMachineIdle || !NagroLoader.IdleBehaviour.Value || campaign.Draw != null || !desk || desk.attacking || desk.inGrabbingObjectsAnimation)
            return;
        bool audible = false;
        foreach (var player in Round.allPlayerScripts)
            if (player && player.isPlayerControlled && !player.isPlayerDead && (player.transform.position - world.Position).sqrMagnitude < 30.25f)
            { audible = true; break; }
        if (!audible) { nextMachineIdle = Now + 5; return; }
        int cueIndex = Different(6, lastIdle);
        lastIdle = cueIndex;
        // Rolls 0 to 5: values 0 to 3 pick an idle cue, while 4 and 5 pick the knock.
        MachineCue(cueIndex < 4 ? "idle" + cueIndex : "knock");
        nextMachineIdle = NextIdle();
    }

    /// <summary>
    /// Next idle time: the configured interval scaled by a random factor of 0.8 to 1.2. Example: an
    /// interval of 40 gives 32 to 48 s from now.
    /// </summary>
    double NextIdle() => Now + NagroLoader.IdleInterval.Value * (.8 + machineRandom.NextDouble() * .4);
    /// <summary>
    /// Random index in 0..count-1 that avoids repeating previous by moving a repeat to the next
    /// index. Example: count 3, previous 2 and a roll of 2 give 0.
    /// </summary>
    int Different(int count, int previous) { int value = machineRandom.Next(count); return value != previous ? value : (value + 1) % count; }
    /// <summary>
    /// Cue event carrying a fresh key and the current server time, which ApplyEvent uses to drop
    /// late cues.
    /// </summary>
    void MachineCue(string cue) => Event(new NetEvent { Op = "MachineCue", Text = cue, Key = Guid.NewGuid().ToString("N"), At = Now });

    /// <summary>
    /// Returns the existing runtime, or creates it on a new object that survives scene loads; Awake
    /// sets Instance.
    /// </summary>
    internal static NagroPlugin EnsureRuntime()
    {
        if (Instance) return Instance;
        var host = new GameObject("Prize-O-Matic Runtime");
        DontDestroyOnLoad(host);
        return host.AddComponent<NagroPlugin>();
    }

    /// <summary>
    /// Caches the company scene if it is already loaded and hooks scene and quit events, which
    /// OnDestroy removes again.
    /// </summary>
    void Awake()
    {
        Instance = this;
        companyScene = SceneManager.GetSceneByName("CompanyBuilding");
        SceneManager.sceneLoaded += SceneLoaded;
        SceneManager.sceneUnloaded += SceneUnloaded;
        Application.quitting += Quitting;
        Logger.LogInfo("Prize-O-Matic " + Version + " runtime started on its own persistent object.");
    }

    /// <summary>
    /// Marks the quit so SceneUnloaded skips token bookkeeping, and saves on the host.
    /// </summary>
    void Quitting()
    {
        quitting = true;
        if (Server && campaign != null) Save();
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
        SceneManager.sceneUnloaded -= SceneUnloaded;
        Application.quitting -= Quitting;
        Unbind();
        FreezeController.Restore();
        world?.Dispose();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// When the company scene loads: record it, retry building the machine at once, and on clients
    /// send a hello so the host resends state.
    /// </summary>
    void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "CompanyBuilding") return;
        companyScene = scene;
        nextWorldAttempt = 0;
        EnsureCompanyWorld();
        if (net && net.IsListening && !Server) Send(new Request { Op = "hello", Identity = Identity() });
    }

    /// <summary>
    /// Disposes the machine that belonged to the unloaded scene and, on the host, announces that
    /// the company is gone. Unless the game is quitting, issued tokens left in that scene (already
    /// destroyed with it) or, when it is the company, anywhere outside the ship, and not held by a
    /// player inside the ship, are marked Lost before saving.
    /// </summary>
    void SceneUnloaded(Scene scene)
    {
        if (world != null && world.Scene == scene) { world.Dispose(); world = null; }
        bool company = scene == companyScene;
        if (company) { companyScene = default; if (snapshot != null) { snapshot.Company = false; snapshot.Machine = null; } if (Server && campaign != null) Broadcast(); }
        if (Server && campaign != null && !quitting)
        {
            foreach (var reward in campaign.Gear.Where(g => g.IsToken && g.Status == TokenStatus.Issued))
            {
                if (!live.TryGetValue(reward.Serial, out var prop) || prop && (prop.gameObject.scene != scene && !company || prop.isInShipRoom)) continue;
                if (!prop || !prop.playerHeldBy || !prop.playerHeldBy.isInHangarShipRoom) reward.Status = TokenStatus.Lost;
            }
            Save();
        }
    }

    void Update()
    {
        // A manager that is missing, not listening or without messaging counts as none.
        var next = NetworkManager.Singleton;
        if (!next || !next.IsListening || next.CustomMessagingManager == null) next = null;
        // Session change: unbind, drop the cached campaign, snapshot, freeze and machine, then
        // bind to the new manager if there is one.
        if (next != net)
        {
            Unbind();
            net = next;
            slot = null;
            campaign = null;
            invalidSave = pendingPickupSave = false;
            live.Clear();
            freezeUntil = 0;
            snapshot = null;
            nextHello = 0;
            nextWorldAttempt = 0;
            if (timeLockOverlay) timeLockOverlay.Clear();
            FreezeController.Restore();
            world?.Dispose();
            world = null;
            if (net) Bind();
        }
        if (!net || !Round) return;
        // Per-frame work on host and clients; the rest runs on a 0.2 s unscaled tick.
        EnsureCompanyWorld();
        UpdateCrewWipe();
        UpdateCounterPickup();
        if (Frozen) FreezeController.Tick(); else FreezeController.Restore();
        world?.Animate(snapshot, Now);
        foreach (var portal in gates.Values) portal.Follow();
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + .2f;
        // A hello every 2 s keeps the identity registered and asks for fresh state; on the host it
        // is handled locally.
        if (Now >= nextHello) { nextHello = (float)Now + 2; Send(new Request { Op = "hello", Identity = Identity() }); }
        if (Server)
        {
            if (!Ready()) return;
            UpdateAutomaticRevival();
            // Host tick order: revivals, participants, quota reconciliation, live props, counter
            // tokens, draw, machine cues, kit channels, portals.
            ObserveParticipants(); ReconcileProgress(); RefreshLive(); UpdateCompany(); UpdateDraw();
            UpdateMachinePersonality();
            UpdateKitChannels();
            UpdateRifts();
            // Restores a time stop that outlived freezeUntil, using the saved UTC end, capped at
            // 30 s. Example: 125000000 ticks left (10^7 per second) gives 12.5 s.
            if (campaign.FreezeUtc > DateTime.UtcNow.Ticks && freezeUntil < Now)
                freezeUntil = Now + Math.Min(30, (campaign.FreezeUtc - DateTime.UtcNow.Ticks) / 10000000.0);
        }
        ApplyMetadata();
    }

    /// <summary>
    /// Local player GUID, loaded from or created in the general save file, and sent in hello
    /// requests; a value that does not parse is replaced.
    /// </summary>
    string Identity()
    {
        if (localIdentity != null) return localIdentity;
        localIdentity = ES3.Load<string>("CompanyGym.LocalIdentity", "LCGeneralSaveData", "");
        if (!Guid.TryParseExact(localIdentity, "N", out _)) ES3.Save("CompanyGym.LocalIdentity", localIdentity = Guid.NewGuid().ToString("N"), "LCGeneralSaveData");
        return localIdentity;
    }

    /// <summary>
    /// Player script for a client id: a controlled player, or a dead one when deadAllowed is set.
    /// </summary>
    internal PlayerControllerB Player(ulong client, bool deadAllowed = false)
    {
        return Round ? Round.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client && (p.isPlayerControlled || deadAllowed && p.isPlayerDead)) : null;
    }

    /// <summary>
    /// Participation key: the platform id when it is nonzero, else the GUID from hello, else null.
    /// </summary>
    string Account(PlayerControllerB player)
    {
        if (!player) return null;
        return player.playerSteamId != 0 ? "steam:" + player.playerSteamId : identities.TryGetValue(player.actualClientId, out var id) ? "lan:" + id : null;
    }

    /// <summary>
    /// Host readiness needs a listening session, a round, time of day, a named save file and a
    /// non-challenge game. When the save file name changes, the campaign is reloaded. A load
    /// failure sets invalidSave, which blocks saves for that slot so the stored entry is not
    /// overwritten.
    /// </summary>
    internal bool Ready()
    {
        var manager = GameNetworkManager.Instance;
        if (!Server || !manager || !Round || Round.isChallengeFile || !TimeOfDay.Instance || string.IsNullOrEmpty(manager.currentSaveFileName)) return false;
        if (slot != manager.currentSaveFileName)
        {
            slot = manager.currentSaveFileName; invalidSave = pendingPickupSave = false; campaign = null; live.Clear(); ResetAutomaticRevival();
            try
            {
                string data = ES3.Load<string>(SaveKey, slot, (string)null);
                campaign = ParseCampaign(data);
                // Portal anchors are not kept across loads, and a draw in progress restarts its
                // timer at the current server time.
                foreach (var record in campaign.Gear) { record.RiftUntil = 0; record.A = record.B = null; }
                if (campaign.Draw != null) campaign.Draw.Started = Now;
                // Writes the campaign back at once, which stores any schema upgrade.
                Save();
            }
            catch (Exception e) { invalidSave = true; Logger.LogError("Could not load reward save: " + e); }
        }
        return campaign != null && !invalidSave;
    }

    /// <summary>
    /// Null data gives a new campaign, and data failing Valid throws. For schema 1, each vault with
    /// cargo whose raw JSON has Open set to false gains one unpack, up to 3. Schema 2 then becomes
    /// 3 with no data change.
    /// </summary>
    static Campaign ParseCampaign(string json)
    {
        var value = json == null ? new Campaign() : JsonConvert.DeserializeObject<Campaign>(json, JsonSettings);
        if (value == null || !value.Valid()) throw new InvalidOperationException("Invalid reward save.");
        if (value.Schema == 1)
        {
            if (JObject.Parse(json)["Gear"] is JArray gear)
                foreach (var token in gear.OfType<JObject>())
                {
                    var record = value.Find(token.Value<int>("Serial"));
                    if (record is { Kind: GearKind.GravityVault, Cargo.Count: > 0 } && token.Value<bool?>("Open") == false)
                        record.Charges = Math.Min(3, record.Charges + 1);
                }
            value.Schema = 2;
        }
        if (value.Schema == 2) value.Schema = 3;
        return value;
    }

    internal string Json() => JsonConvert.SerializeObject(campaign, JsonSettings);

    /// <summary>
    /// Host-only write of the campaign JSON to the slot; returns false when not allowed or on an
    /// error.
    /// </summary>
    internal bool Save()
    {
        if (!Server || campaign == null || invalidSave || string.IsNullOrEmpty(slot)) return false;
        try { ES3.Save(SaveKey, Json(), slot); return true; }
        catch (Exception e) { Logger.LogError("Could not save rewards: " + e); return false; }
    }

    /// <summary>
    /// Edits the campaign as one transaction. The JSON from before the edit is kept, the action
    /// runs, and the result is saved. If the save fails, the campaign is replaced by the earlier
    /// copy and false is returned; if the action throws, it is replaced too and the exception
    /// rethrown. Records fetched before a rollback belong to the discarded object.
    /// </summary>
    internal bool Change(Action action)
    {
        string before = Json();
        try
        {
            action();
            if (Save()) return true;
        }
        catch { campaign = JsonConvert.DeserializeObject<Campaign>(before, JsonSettings); throw; }
        campaign = JsonConvert.DeserializeObject<Campaign>(before, JsonSettings);
        return false;
    }

    /// <summary>
    /// While landed on a moon with a clock (not the company), adds each living player's account to
    /// the current quota cycle's participants.
    /// </summary>
    void ObserveParticipants()
    {
        if (!Landed || Company || !Round.currentLevel.planetHasTime) return;
        var time = TimeOfDay.Instance;
        var record = campaign.Quota(time.timesFulfilledQuota, time.profitQuota);
        bool changed = false;
        foreach (var player in Round.allPlayerScripts)
            if (player && player.isPlayerControlled && !player.isPlayerDead)
            {
                string account = Account(player);
                if (account != null && !record.People.Contains(account)) { record.People.Add(account); changed = true; }
            }
        if (changed) Save();
    }

    /// <summary>
    /// Host record of a sale. Participants are the cycle's observed players merged with those the
    /// wallet module reports; if there are none, every present or dead player with an account
    /// counts. RecordSale may add token records, which triggers a notice.
    /// </summary>
    internal void Sale(int cycle, int target, int total)
    {
        if (!Ready() || target < 1 || total < 0) return;
        var previous = campaign.Quotas.Find(x => x.Cycle == cycle)?.People ?? [];
        string[] people = [.. previous.Concat(Wallet.Participants(cycle)).Distinct()];
        if (people.Length == 0) people = [.. Round.allPlayerScripts.Where(p => p && (p.isPlayerControlled || p.isPlayerDead)).Select(Account).Where(k => k != null).Distinct()];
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
    /// Runs Sale again at the company when the quota is met but the cycle has no normal record, or
    /// when sales reach twice the target with no super record. Example: target 500 with 1000
    /// fulfilled and no super record triggers it.
    /// </summary>
    void ReconcileProgress()
    {
        if (!Company || !Landed) return;
        var time = TimeOfDay.Instance;
        var quota = campaign.Quotas.Find(x => x.Cycle == time.timesFulfilledQuota);
        if (time.profitQuota > 0 && time.quotaFulfilled >= time.profitQuota &&
            (quota == null || !quota.Normal || !quota.Super && time.quotaFulfilled >= 2L * quota.Target))
            Sale(time.timesFulfilledQuota, time.profitQuota, time.quotaFulfilled);
    }

    /// <summary>
    /// Host scan of the NagroItems in the scene. It adopts items without serials, maps spawned ones
    /// into live, prunes destroyed entries and marks non-token rewards Claimed when picked up.
    /// pendingPickupSave keeps retrying until that save succeeds, which may then close the draw.
    /// </summary>
    void RefreshLive()
    {
        bool changed = false;
        foreach (var item in UnityEngine.Object.FindObjectsOfType<NagroItem>())
        {
            if (item.Serial == 0 && RegisterExternalGear(item)) changed = true;
            if (item.Prop && item.Prop.IsSpawned && item.Serial >= 1) live[item.Serial] = item.Prop;
        }
        foreach (var pair in live.ToArray())
        {
            if (!pair.Value) { live.Remove(pair.Key); continue; }
            if (!pair.Value.isHeld) continue;
            var record = campaign.Find(pair.Key);
            if (record is { IsToken: false, Claimed: false }) { record.Claimed = true; pendingPickupSave = true; }
        }
        if (pendingPickupSave && Save()) { pendingPickupSave = false; ClearCollectedDraw(); }
        if (changed) { Broadcast(); CheckpointShip(); }
    }

    /// <summary>
    /// Late per-frame work: portal views, freeze pinning after the game's updates, gear effects,
    /// and the time-lock overlay, which is created when first needed.
    /// </summary>
    void LateUpdate()
    {
        foreach (var gate in gates.Values) gate.TickView();
        if (Frozen) FreezeController.Pin();
        GearEffects.Tick();
        bool locked = Frozen && Round && Local;
        if (locked && !timeLockOverlay) timeLockOverlay = TimeLockOverlay.Create(transform);
        if (timeLockOverlay) timeLockOverlay.Tick(locked, Now);
    }

    /// <summary>
    /// Keeps the machine in step with the company scene. It is disposed when the scene is gone or,
    /// on clients, when the host's state says no company. Rebuilds are tried at most every 0.1 s.
    /// The host builds at the first sale desk that has a trigger collider and then broadcasts;
    /// clients build from the machine point in the snapshot.
    /// </summary>
    void EnsureCompanyWorld()
    {
        if (!net || !net.IsListening || !Round || !Round.IsSpawned) return;
        if (!CompanyLoaded || !Server && snapshot?.Company != true)
        {
            if (world != null) { world.Dispose(); world = null; if (Server && campaign != null) Broadcast(); }
            return;
        }
        if (world is { Alive: true }) return;
        world?.Dispose(); world = null;
        if (Time.unscaledTime < nextWorldAttempt) return;
        nextWorldAttempt = Time.unscaledTime + .1f;
        if (Server)
        {
            if (!Ready()) return;
            var desk = companyScene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<DepositItemsDesk>(true))
                .FirstOrDefault(candidate => candidate && candidate.triggerCollider);
            if (!desk) return;
            // Syncs transforms so physics queries made while building see current positions.
            Physics.SyncTransforms();
            world = new MachineWorld(this, desk);
            Broadcast();
        }
        else
        {
            if (snapshot?.Machine == null) return;
            world = new MachineWorld(this, snapshot.Machine);
        }
        world.Animate(snapshot, Now);
        Logger.LogInfo("Prize-O-Matic prepared in Company scene; landed=" + Landed + ", server=" + Server + ".");
    }

    /// <summary>
    /// Host delivery of pending tokens onto the sale counter, done only while the desk is idle and
    /// its counter is empty.
    /// </summary>
    void UpdateCompany()
    {
        if (!Company || !Landed || world == null) return;
        var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
        if (!desk || desk.inGrabbingObjectsAnimation || desk.itemsOnCounter.Count > 0 || (bool)AccessTools.Field(typeof(DepositItemsDesk), "inSellingItemsAnimation").GetValue(desk)) return;
        foreach (var token in campaign.Gear.Where(g => g.IsToken && g.Status == TokenStatus.PendingSpawn).ToArray())
        {
            // Position: the bottom of the desk trigger plus 0.05, moved 0.18 to the desk's right
            // for a super token or to its left otherwise. It then drops onto the first surface
            // within 3 m below a point 1.5 m up, landing 0.025 above it.
            var position = desk.triggerCollider.bounds.center;
            position.y = desk.triggerCollider.bounds.min.y + .05f;
            position += desk.transform.right * (token.Kind == GearKind.SuperToken ? .18f : -.18f);
            if (Physics.Raycast(position + Vector3.up * 1.5f, Vector3.down, out var hit, 3, Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                position.y = hit.point.y + .025f;
            try
            {
                var prop = Spawn(token, position, false, false);
                token.Status = TokenStatus.Issued;
                // If saving the Issued status fails, the prop is despawned and the token returns
                // to PendingSpawn for a later try.
                if (!Save()) { prop.NetworkObject.Despawn(); token.Status = TokenStatus.PendingSpawn; }
                else { Logger.LogInfo("Physical token issued on counter: " + token.Serial); Broadcast(); }
            }
            catch (Exception e) { Logger.LogError("Token delivery failed: " + e); }
        }
    }

    /// <summary>
    /// V and P convert between Vector3 and the serializable Point, and P marks the point valid.
    /// </summary>
    internal static Vector3 V(Point p) => new(p.X, p.Y, p.Z);
    internal static Point P(Vector3 p, float yaw = 0, int flags = 0) => new() { X = p.x, Y = p.y, Z = p.z, Yaw = yaw, Flags = flags, Valid = true };
    /// <summary>
    /// Identifies one landing: quota count, days left, level and map seed.
    /// </summary>
    internal string DayKey => TimeOfDay.Instance.timesFulfilledQuota + ":" + TimeOfDay.Instance.daysUntilDeadline + ":" + Round.currentLevelID + ":" + Round.randomMapSeed;

    /// <summary>
    /// Shows the tip locally for the host's own client; otherwise sends a Notice event to that
    /// client only.
    /// </summary>
    internal void Notice(ulong player, string message)
    {
        if (net && player == net.LocalClientId) HUDManager.Instance?.DisplayTip("Prize-O-Matic", message, false, false, "LC_Tip1");
        else SendEvent(new NetEvent { Op = "Notice", Player = player, Text = message }, player);
    }
    /// <summary>
    /// Shows the tip locally and sends it to all clients with the everyone marker.
    /// </summary>
    void BroadcastNotice(string message)
    {
        HUDManager.Instance?.DisplayTip("Prize-O-Matic", message, false, false, "LC_Tip1");
        SendEvent(new NetEvent { Op = "Notice", Player = ulong.MaxValue, Text = message });
    }

    static int RiftMask => Round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
    /// <summary>
    /// The owner, or a player with no parent, uses its transform; other players use their synced
    /// server position in the parent's space.
    /// </summary>
    internal static Vector3 RiftPlayerPosition(PlayerControllerB player) =>
        player.IsOwner || !player.transform.parent ? player.transform.position : player.transform.parent.TransformPoint(player.serverPlayerPosition);

    /// <summary>
    /// Tests whether the player stands in the portal's trigger box, in the anchor's local frame.
    /// The box runs 0.04 to radius + allowance in front, 0.32 + z up and down, and max(0.12, 0.682
    /// - radius) + z to each side, where z is allowance - 0.15 clamped to 0..0.15. Example:
    /// allowance 0.4 and radius 0.4 give depth 0.04..0.8, height ±0.47 and width ±0.432.
    /// </summary>
    internal static bool TouchesRift(PlayerControllerB player, Point point, float allowance)
    {
        if (!player || !player.thisController || point == null) return false;
        var local = Quaternion.Inverse(Quaternion.Euler(0, point.Yaw, 0)) * (RiftPlayerPosition(player) - V(point));
        float radius = player.thisController.radius, z = Mathf.Clamp(allowance - .15f, 0, .15f);
        return local.z >= .04f && local.z <= radius + allowance && Mathf.Abs(local.y) <= .32f + z &&
            Mathf.Abs(local.x) <= Mathf.Max(.12f, .682f - radius) + z;
    }

    /// <summary>
    /// Finds a wall anchor along the aim. The camera must be within 4 m of the body. The nearest
    /// hit, ignoring the player and the held item, must be a near-vertical surface (|normal.y| at
    /// most 0.12) that is not a door. A floor must lie in front of the wall, and the portal outline
    /// must sit on a flat wall with clear space in front. Otherwise the method returns false with a
    /// null anchor.
    /// </summary>
    internal bool TryRiftAnchor(PlayerControllerB player, Vector3 direction, out Point anchor)
    {
        anchor = null;
        if (!player || !player.gameplayCamera || !player.thisController || direction.sqrMagnitude < .95f) return false;
        var origin = player.gameplayCamera.transform.position;
        if ((origin - player.transform.position).sqrMagnitude > 16) return false;
        var wall = Physics.RaycastAll(origin, direction.normalized, 1000, RiftMask, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider && !h.collider.transform.IsChildOf(player.transform) &&
                (!player.currentlyHeldObjectServer || h.collider.GetComponentInParent<GrabbableObject>() != player.currentlyHeldObjectServer))
            .OrderBy(h => h.distance).FirstOrDefault();
        if (!wall.collider || Mathf.Abs(wall.normal.y) > .12f || wall.collider.GetComponentInParent<DoorLock>()) return false;
        var normal = new Vector3(wall.normal.x, 0, wall.normal.z).normalized;
        float reach = Mathf.Max(.8f, player.thisController.radius + .25f);
        // The floor probe starts reach out from the wall and 0.25 up, and searches 4.1 m down for
        // ground with normal.y of at least 0.65.
        if (!Physics.Raycast(wall.point + normal * reach + Vector3.up * .25f, Vector3.down, out var floor, 4.1f, RiftMask, QueryTriggerInteraction.Ignore) || floor.normal.y < .65f) return false;
        var position = wall.point + normal * .055f;
        position.y = floor.point.y + .04f;
        var side = Vector3.Cross(Vector3.up, normal);
        // Probes 12 points on an ellipse around a centre 1.55 up (half-width 1.55 * 0.47 ≈ 0.73,
        // half-height 3.1 * 0.47 ≈ 1.46), plus the centre itself. Each probe must hit, within 0.5
        // of a start 0.28 out, a surface facing the same way (dot at least 0.97) within 0.1 of the
        // wall plane.
        for (int i = 0; i < 13; i++)
        {
            float angle = i * Mathf.PI / 6;
            var probe = position + Vector3.up * PortalView.CenterHeight;
            if (i < 12) probe += side * (Mathf.Cos(angle) * PortalView.Width * .47f) + Vector3.up * (Mathf.Sin(angle) * PortalView.Height * .47f);
            if (!Physics.Raycast(probe + normal * .28f, -normal, out var surface, .5f, RiftMask, QueryTriggerInteraction.Ignore) ||
                Vector3.Dot(surface.normal, normal) < .97f || Mathf.Abs(Vector3.Dot(surface.point - wall.point, normal)) > .1f) return false;
        }
        var rotation = Quaternion.LookRotation(normal);
        // The portal volume just in front of the wall must hold nothing but the player.
        if (Physics.OverlapBox(position + Vector3.up * PortalView.CenterHeight + normal * .3f, new Vector3(PortalView.Width * .45f, PortalView.Height * .47f, .15f), rotation, RiftMask, QueryTriggerInteraction.Ignore)
            .Any(c => c && !c.transform.IsChildOf(player.transform))) return false;
        // An anchor whose exit area lies inside the ship is stored in ship space with flag 2.
        bool ship = InShip(position + normal * reach);
        anchor = P(ship ? Round.elevatorTransform.InverseTransformPoint(position) : position,
            rotation.eulerAngles.y - (ship ? Round.elevatorTransform.eulerAngles.y : 0),
            WallRiftFlag | (player.isInsideFactory ? 1 : 0) | (ship ? 2 : 0));
        anchor.Level = Round.currentLevelID;
        anchor.Seed = Round.randomMapSeed;
        // The anchor is kept only when a player could step out of it.
        if (TryRiftExit(player, Resolve(anchor), out _)) return true;
        anchor = null;
        return false;
    }

    /// <summary>
    /// The exit point lies reach in front of the anchor, at least 0.8. For wall portals, a floor
    /// must lie within 0.8 below a point 0.3 up, with normal.y of at least 0.65 and within 0.35 of
    /// the anchor height; the exit then snaps 0.04 above it. The player capsule must fit at the
    /// exit.
    /// </summary>
    static bool TryRiftExit(PlayerControllerB player, Point target, out Vector3 exit)
    {
        var forward = Quaternion.Euler(0, target.Yaw, 0) * Vector3.forward;
        exit = V(target) + forward * Mathf.Max(.8f, player.thisController ? player.thisController.radius + .25f : .8f);
        if ((target.Flags & WallRiftFlag) != 0)
        {
            if (!Physics.Raycast(exit + Vector3.up * .3f, Vector3.down, out var floor, .8f, RiftMask, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < .65f || Mathf.Abs(floor.point.y - exit.y) > .35f) return false;
            exit.y = floor.point.y + .04f;
        }
        return Fits(player, exit);
    }

    /// <summary>
    /// Local player check that sends a gate request when the player touches the portal (0.15
    /// allowance) and either input or velocity points into the wall, meaning a dot with the outward
    /// normal at or below -0.1. Attempts are spaced 0.25 s apart and pause after an arrival.
    /// </summary>
    internal void TryAutomaticGate(int serial, int side, Point source)
    {
        var player = Local;
        if (!player || player.isPlayerDead || !player.isPlayerControlled || Time.unscaledTime < automaticGateCooldown ||
            Time.unscaledTime < nextAutomaticGate || !TouchesRift(player, source, .15f)) return;
        var entry = Quaternion.Euler(0, source.Yaw, 0) * Vector3.forward;
        var command = player.transform.right * player.moveInputVector.x + player.transform.forward * player.moveInputVector.y;
        if (Vector3.Dot(command, entry) > -.1f && Vector3.Dot(player.thisController.velocity, entry) > -.1f) return;
        nextAutomaticGate = Time.unscaledTime + .25f;
        // Clients first push their current position through the game's reflected position RPC,
        // then send the request.
        if (!Server) PositionRpc?.Invoke(player, [player.thisPlayerBody.localPosition, player.isInElevator, player.isInHangarShipRoom,
            player.isExhausted, player.thisController.isGrounded]);
        Send(new Request { Op = "gate", Serial = serial, Side = side });
    }

    /// <summary>
    /// Seconds until automatic departure at the current time speed, plus any remaining time stop.
    /// Returns 0 while leaving, and infinity without timing data or a positive rate. Example: leave
    /// time 0.9, now 0.8, totalTime 900 and rate 1 give 90 s.
    /// </summary>
    internal static double SecondsToDeparture()
    {
        var time = TimeOfDay.Instance;
        if (!Round || !time) return double.PositiveInfinity;
        if (Round.shipIsLeaving) return 0;
        if (!Round.currentLevel || !Round.currentLevel.planetHasTime) return double.PositiveInfinity;
        double rate = time.globalTimeSpeedMultiplier * Round.currentLevel.DaySpeedMultiplier * Time.timeScale;
        if (!(rate > 0) || time.totalTime <= 0) return double.PositiveInfinity;
        double value = Math.Max(0, (time.shipLeaveAutomaticallyTime - time.normalizedTimeOfDay) * time.totalTime / rate);
        return Instance && Instance.Frozen ? value + Math.Max(0, Instance.freezeUntil - Instance.Now) : value;
    }

    /// <summary>
    /// Where a player died: in ship space with flag 2 when inside the ship, else in world space
    /// with flag 1 when inside the factory.
    /// </summary>
    static Point DeathAnchor(PlayerControllerB player)
    {
        bool elevator = player.isInHangarShipRoom || InShip(player.transform.position);
        var position = player.transform.position;
        float yaw = player.transform.eulerAngles.y;
        if (elevator)
        {
            position = Round.elevatorTransform.InverseTransformPoint(position);
            yaw -= Round.elevatorTransform.eulerAngles.y;
        }
        return P(position, yaw, elevator ? 2 : player.isInsideFactory ? 1 : 0);
    }

    /// <summary>
    /// Host hook on a player's death. It finds the first carried Last Shift Kit that has a charge
    /// and Issued status, spends it, and schedules a revival 30 s later, or 5 s when departure is
    /// under a minute away. Nothing happens outside a landed round, when a revival is already
    /// queued, or when the player is not connected.
    /// </summary>
    void QueueAutomaticRevival(PlayerControllerB player)
    {
        if (!Server || !player || !Round || Round.inShipPhase || (!Round.shipHasLanded && !Round.shipIsLeaving) ||
            autoRevives.ContainsKey(player.actualClientId) || !net.ConnectedClients.ContainsKey(player.actualClientId) || !Ready()) return;
        IEnumerable<GrabbableObject> held = player.ItemSlots ?? Array.Empty<GrabbableObject>();
        if (player.ItemOnlySlot) held = held.Concat(new[] { player.ItemOnlySlot });
        foreach (var prop in held)
        {
            if (!prop || !prop.IsSpawned || !(prop.GetComponent<NagroItem>() is { Kind: GearKind.LastShiftKit } item)) continue;
            if (item.Serial == 0) RegisterExternalGear(item);
            var record = campaign.Find(item.Serial);
            if (record is not { Kind: GearKind.LastShiftKit, Charges: > 0, Status: TokenStatus.Issued }) continue;
            // The owner-captured death point is used when the host is the player who died.
            var death = player.IsOwner && localDeathPoint != null ? localDeathPoint : DeathAnchor(player);
            int delay = SecondsToDeparture() < 60 ? 5 : 30;
            if (!Change(() => { record.Charges = 0; record.Status = TokenStatus.Consumed; })) return;
            autoRevives[player.actualClientId] = new AutoRevival
            {
                Due = Now + delay,
                Created = Now,
                DeathSeen = player.isPlayerDead,
                Death = death,
                Level = Round.currentLevelID,
                Seed = Round.randomMapSeed
            };
            Consume(player, prop);
            kitChannels.Remove(player.actualClientId);
            Broadcast(); CheckpointShip();
            Notice(player.actualClientId, "Last Shift Kit activated. Automatic revival in " + delay + " seconds.");
            Logger.LogInfo("Automatic revival queued for player " + player.actualClientId + " in " + delay + " seconds; kit " + record.Serial + ".");
            return;
        }
    }

    /// <summary>
    /// Revival spot: the ground at the body when nobody carries it, then the saved death point,
    /// then the player's ship spawn.
    /// </summary>
    Point AutomaticRevivalPoint(PlayerControllerB player, AutoRevival recovery)
    {
        var fallback = Resolve(recovery.Death);
        bool carried = player.deadBody && (player.deadBody.grabBodyObject && player.deadBody.grabBodyObject.isHeld ||
            AccessTools.Field(player.deadBody.GetType(), "attachedTo")?.GetValue(player.deadBody) is UnityEngine.Object carriedBy && carriedBy);
        if (player.deadBody && !carried && TryRevivalGround(player, player.deadBody.transform.position, fallback.Flags, out var onCorpse)) return onCorpse;
        if (TryRevivalGround(player, V(fallback), fallback.Flags, out var original)) return original;
        // Last fallback is a ship spawn slot, chosen as playerClientId modulo the slot count.
        // Example: id 5 with 4 slots uses slot 1.
        int index = (int)(player.playerClientId % (ulong)Round.playerSpawnPositions.Length);
        var ship = Round.playerSpawnPositions[index];
        return P(ship.position, Round.elevatorTransform.eulerAngles.y, 2);
    }

    /// <summary>
    /// Casts from 1 m above the origin down 4 m, places the feet 0.05 above the hit and requires
    /// the capsule to fit. Only the factory bit of flags is kept, unless the spot is in the ship.
    /// </summary>
    static bool TryRevivalGround(PlayerControllerB player, Vector3 origin, int flags, out Point point)
    {
        point = null;
        if (!Physics.Raycast(origin + Vector3.up, Vector3.down, out var hit, 4, Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
        var feet = hit.point + Vector3.up * .05f;
        if (!Fits(player, feet)) return false;
        point = P(feet, player.transform.eulerAngles.y, InShip(feet) ? 2 : flags & 1);
        return true;
    }

    /// <summary>
    /// Host tick of pending revivals. An entry is dropped when the player left, the landing changed
    /// or the ship phase began. For a living player it is dropped once death was already seen, or
    /// when 2 s pass without death registering. Due entries revive the player at
    /// AutomaticRevivalPoint.
    /// </summary>
    void UpdateAutomaticRevival()
    {
        if (!Server) return;
        foreach (var pair in autoRevives.ToArray())
        {
            var player = Player(pair.Key, true);
            var recovery = pair.Value;
            if (!player || !net.ConnectedClients.ContainsKey(pair.Key) || Round.inShipPhase || recovery.Level != Round.currentLevelID || recovery.Seed != Round.randomMapSeed)
            { autoRevives.Remove(pair.Key); continue; }
            if (!player.isPlayerDead) { if (recovery.DeathSeen || Now - recovery.Created > 2) autoRevives.Remove(pair.Key); continue; }
            recovery.DeathSeen = true;
            if (Now < recovery.Due) continue;
            var point = AutomaticRevivalPoint(player, recovery);
            autoRevives.Remove(pair.Key);
            Event(new NetEvent { Op = "Revive", Player = pair.Key, Point = point });
            Broadcast(); CheckpointShip();
            Notice(pair.Key, "Last Shift Kit restored you with 40 HP.");
        }
        // With everyone dead and no revival pending for a connected player, starts the departure
        // that WaitForAutomaticKitPatch held back.
        if (Round.allPlayersDead && !Round.inShipPhase && !Round.shipIsLeaving && !Round.shipLeftAutomatically &&
            !autoRevives.Any(p => net.ConnectedClients.ContainsKey(p.Key))) Round.ShipLeaveAutomatically(false);
    }

    /// <summary>
    /// Clears revival state during the ship phase; a client allowed by CrewWipe starts its own
    /// departure on a crew wipe.
    /// </summary>
    void UpdateCrewWipe()
    {
        if (Round.inShipPhase) { ResetAutomaticRevival(); return; }
        if (!Server && crewWipeAllowed && Round.allPlayersDead && !Round.shipIsLeaving && !Round.shipLeftAutomatically)
            Round.ShipLeaveAutomatically(false);
    }

    /// <summary>
    /// Replaces each itemProperties.weight load in the listed PlayerControllerB methods, and in the
    /// GrabObject coroutine, with a call to CarryWeight.
    /// </summary>
    [HarmonyPatch]
    static class CarryPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "BeginGrabObject", "GrabObjectClientRpc", "DespawnHeldObjectOnClient", "SetObjectAsNoLongerHeld", "PlaceGrabbableObject", "DestroyItemInSlot" })
                yield return AccessTools.Method(typeof(PlayerControllerB), name);
            yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), "GrabObject"));
        }

        [HarmonyPriority(Priority.First)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
        {
            var code = original.ToList();
            var itemProperties = AccessTools.Field(typeof(GrabbableObject), nameof(GrabbableObject.itemProperties));
            var weight = AccessTools.Field(typeof(Item), nameof(Item.weight));
            // The itemProperties load becomes a no-op, so the GrabbableObject left on the stack
            // becomes CarryWeight's argument.
            for (int i = 1; i < code.Count; i++)
                if (code[i].LoadsField(weight, false) && code[i - 1].LoadsField(itemProperties, false))
                {
                    code[i - 1].opcode = OpCodes.Nop;
                    code[i - 1].operand = null;
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(NagroPlugin), nameof(CarryWeight));
                }
            return code;
        }
    }

    /// <summary>
    /// The owner records its death anchor before KillPlayer changes its state.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    static class CaptureDeathPointPatch
    {
        static void Prefix(PlayerControllerB __instance)
        {
            if (Instance && Round && __instance.IsOwner && !__instance.isPlayerDead) Instance.localDeathPoint = DeathAnchor(__instance);
        }
    }

    /// <summary>
    /// Host hook on the kill RPC during its execute stage, for the instance matching the RPC's
    /// player index. Errors are logged, so the RPC still runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerServerRpc")]
    static class AutomaticKitPatch
    {
        static void Prefix(PlayerControllerB __instance, int __0)
        {
            if (!Instance || !__instance.IsServer || __instance.playerClientId != (ulong)__0 || rpcStage?.GetValue(__instance)?.ToString() != "Execute") return;
            try { Instance.QueueAutomaticRevival(__instance); }
            catch (Exception e) { Instance.Logger.LogError("Could not queue automatic revival: " + e); }
        }
    }

    /// <summary>
    /// When a crew wipe would end the landing, this holds back departure on the host while a
    /// connected player awaits revival, and on clients unless CrewWipe allowed it. The Postfix
    /// sends CrewWipe only when this call is the one that started the departure.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
    static class WaitForAutomaticKitPatch
    {
        static bool Prefix(StartOfRound __instance, bool __0, out bool __state)
        {
            __state = false;
            var plugin = Instance;
            if (plugin && plugin.net && plugin.net.IsListening && !__0 && __instance.allPlayersDead && !__instance.inShipPhase && !__instance.isChallengeFile)
            {
                if (!plugin.Server) return plugin.crewWipeAllowed;
                if (plugin.autoRevives.Any(p => plugin.net.ConnectedClients.ContainsKey(p.Key))) return false;
                __state = !__instance.shipLeftAutomatically && !__instance.shipIsLeaving;
            }
            return true;
        }
        static void Postfix(StartOfRound __instance, bool __state)
        {
            if (__state && Instance && Instance.Server && __instance.shipLeftAutomatically)
                Instance.SendEvent(new NetEvent { Op = "CrewWipe", Text = Instance.campaign?.Id ?? "" });
        }
    }

    /// <summary>
    /// End of game clears pending automatic revivals.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
    static class EndRecoveryPatch { static void Prefix() { if (Instance) Instance.ResetAutomaticRevival(); } }
    /// <summary>
    /// The game's own revival clears pending automatic revivals.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    static class ResetRecoveryPatch { static void Prefix() { if (Instance) Instance.ResetAutomaticRevival(); } }

    /// <summary>
    /// Drops pending revivals, the captured death point and the crew-wipe permission.
    /// </summary>
    void ResetAutomaticRevival()
    {
        autoRevives.Clear();
        localDeathPoint = null;
        crewWipeAllowed = false;
    }

    /// <summary>
    /// Host insertion of a held token into the machine. A draw in progress blocks it. The token
    /// must be held in a main slot, and its record must be Issued and of the same kind. When the
    /// wallet module is present but not active, the insert waits.
    /// </summary>
    internal void Insert(PlayerControllerB player, ulong objectId)
    {
        if (campaign.Draw != null) { Notice(player.actualClientId, "Collect the previous reward first."); return; }
        var held = player.currentlyHeldObjectServer;
        var item = held ? held.GetComponent<NagroItem>() : null;
        if (!item || !held.IsSpawned || held.NetworkObjectId != objectId || held.isPocketed || item.Kind > GearKind.SuperToken || Array.IndexOf(player.ItemSlots, held) < 0)
        { Notice(player.actualClientId, "Hold a Reward Token or Super Token."); return; }
        var token = campaign.Find(item.Serial);
        if (token == null || !token.IsToken || token.Status != TokenStatus.Issued || token.Kind != item.Kind)
        { Notice(player.actualClientId, "This token is invalid or has already been used."); return; }
        bool wallet = Wallet.Present;
        if (wallet && !Wallet.Active)
        {
            Notice(player.actualClientId, "Crew Wallet is unavailable. Try again shortly.");
            Logger.LogWarning("Reward draw deferred: the installed Crew Wallet is not ready.");
            return;
        }
        if (!Change(() =>
        {
            // Reserves a draw paid through the wallet or through terminal credits; a parcel prize
            // with no parcel items installed turns into money.
            var draw = campaign.Reserve(token.Serial, wallet ? "wallet" : "credits", Now, NagroLoader.AttackChance.Value);
            draw.AwaitingLever = true;
            if (draw.Prize.Kind == PrizeKind.CompanyItem && !AvailableCompanyItems().Any()) draw.Prize.Kind = PrizeKind.Money;
        })) return;
        // The token leaves the hand only after the reservation is saved.
        Consume(player, held);
        CheckpointShip();
        Broadcast();
        Logger.LogInfo("Token inserted; awaiting lever: " + campaign.Draw.Id + ", " + campaign.Draw.TokenKind + ", " + campaign.Draw.Backend);
        if (wallet) Logger.LogInfo("Reward wallet: " + Wallet.Description);
    }

    /// <summary>
    /// Starts a reserved draw once its payout backend is ready; the saved start time sets when
    /// UpdateDraw pays, 9 s later.
    /// </summary>
    internal void PullLever(PlayerControllerB player)
    {
        var draw = campaign.Draw;
        if (draw is not { AwaitingLever: true }) return;
        if (!ReadyBackend(draw)) { Notice(player.actualClientId, "Crew Wallet is unavailable. Your token is safe in the machine."); return; }
        if (!Change(() => { draw.AwaitingLever = false; draw.Started = Now; })) return;
        Broadcast(); Logger.LogInfo("Lever pulled; draw started: " + draw.Id);
    }

    /// <summary>
    /// A saved wallet draw that is still unpaid when no wallet module is present switches to
    /// terminal credits with recomputed base money. Returns whether the draw can be paid now.
    /// </summary>
    bool ReadyBackend(DrawRecord draw)
    {
        if (draw.Backend == "wallet" && !draw.Paid && !Wallet.Present)
        {
            if (!Change(() =>
            {
                draw.Backend = "credits";
                draw.BaseMoney = Rules.BaseMoney(draw.Quota, false);
            })) return false;
            Logger.LogInfo("Saved draw recovered without a wallet provider; terminal credit payout selected: " + draw.Id);
            Broadcast();
        }
        return draw.Backend != "wallet" || Wallet.Active;
    }

    /// <summary>
    /// Display text for the prize: the amount and unit for money, the item count and bonus for a
    /// parcel, or the gear name.
    /// </summary>
    internal string PrizeLabel(DrawRecord draw)
    {
        if (draw.Prize.Kind == PrizeKind.Money)
            return "+" + (draw.BaseMoney * draw.Prize.Multiplier).ToString() + (draw.Backend == "wallet" ? " BM / MEMBER" : " CREDITS");
        if (draw.Prize.Kind == PrizeKind.CompanyItem)
        {
            // A paid parcel draw with one reward serial and no serial list shows the parcel name
            // at the prize index.
            if (draw.Paid && draw.RewardSerials.Count == 0 && draw.RewardSerial > 0) return Rules.CompanyNames[draw.Prize.Index].ToUpperInvariant();
            bool super = draw.TokenKind == GearKind.SuperToken;
            return (draw.RewardSerials.Count > 0 ? draw.RewardSerials.Count : Rules.ParcelCount(super)) + " ITEMS + " +
                (draw.BaseMoney * Rules.ParcelMoneyMultiplier(super)) + (draw.Backend == "wallet" ? " BM" : " CR");
        }
        return Rules.GearNames[draw.Prize.Index].ToUpperInvariant();
    }

    /// <summary>
    /// Host draw progress after the lever. A scheduled incident starts a counter attack at
    /// IncidentAt seconds; if time is frozen or an attack is already running it is only marked
    /// handled. Payment is tried from 9 s on, reward items respawn until collected, and a money
    /// draw is cleared at 10.5 s.
    /// </summary>
    void UpdateDraw()
    {
        var draw = campaign.Draw;
        if (draw == null || draw.AwaitingLever || !Company || !Landed || world == null) return;
        if (draw.Incident && !draw.IncidentHandled && Now - draw.Started >= draw.IncidentAt && !draw.Paid)
        {
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (Frozen || desk && desk.attacking) Change(() => campaign.Draw.IncidentHandled = true);
            else if (desk && !desk.inGrabbingObjectsAnimation && Change(() => campaign.Draw.IncidentHandled = true))
            {
                Logger.LogInfo("Company incident: " + draw.Id);
                desk.AttackPlayersServerRpc();
            }
        }
        // The draw is read again after each step, since Change may replace the campaign and its
        // draw.
        draw = campaign.Draw;
        if (draw == null) return;
        if (!draw.Paid && Now - draw.Started >= MachineWorld.PayAt)
        {
            try { Pay(draw); }
            catch (Exception e) { Logger.LogError("Reward delivery remains pending: " + e); }
            Broadcast();
        }
        draw = campaign.Draw;
        if (draw == null || !draw.Paid) return;
        if (draw.RewardSerial > 0)
        {
            // Every reward record must exist before spawning, and once all of them are claimed the
            // draw closes.
            var records = draw.RewardIds().Select(campaign.Find).ToArray();
            if (records.Any(r => r == null)) return;
            if (records.All(r => r.Claimed)) { ClearCollectedDraw(); return; }
            for (int index = 0; index < records.Length; index++)
            {
                var record = records[index];
                if (record.Claimed || record.Kind == GearKind.CompanyReward && !CompanyItem(record.External)) continue;
                if (!live.TryGetValue(record.Serial, out var claimed) || !claimed || !claimed.IsSpawned)
                {
                    // Parcel items sit three per row, 0.53 apart across the machine, with rows 0.8
                    // apart going forward. Example: index 4 is centred in the second row.
                    var position = world.RewardPoint + world.Root.transform.right * ((index % 3 - 1) * .53f) + world.Root.transform.forward * ((index / 3) * .8f) + Vector3.up * .1f;
                    Spawn(record, records.Length == 1 ? world.RewardPoint : position, false, false);
                    Broadcast();
                }
            }
            return;
        }
        if (Now - draw.Started >= 10.5 && Change(() => campaign.Draw = null)) Broadcast();
    }

    /// <summary>
    /// Pays a started draw once. A parcel draw falls back to money when parcel items are no longer
    /// installed, and any parcel records already created are marked Lost. Parcel records are
    /// created from the token's seed. For money and parcel bonuses, Paid, Consumed and the receipt
    /// are set before paying, so the JSON stored with the payment already shows the draw as paid;
    /// all three revert if the payment fails or throws. Gear prizes add their record in one Change.
    /// </summary>
    void Pay(DrawRecord draw)
    {
        if (draw.AwaitingLever || draw.Paid) return;
        if (!ReadyBackend(draw)) return;
        if (draw.Prize.Kind == PrizeKind.CompanyItem && !AvailableCompanyItems().Any() && !Change(() =>
            {
                foreach (int serial in draw.RewardIds()) campaign.Find(serial).Status = TokenStatus.Lost;
                draw.RewardSerial = 0;
                draw.RewardSerials.Clear();
                draw.Prize.Kind = PrizeKind.Money;
            })) return;
        bool parcel = draw.Prize.Kind == PrizeKind.CompanyItem;
        if (parcel && draw.RewardSerial == 0)
        {
            var token = campaign.Find(draw.Token);
            var chosen = Rules.CompanyParcel(token.Seed, draw.TokenKind == GearKind.SuperToken, AvailableCompanyItems());
            if (!Change(() =>
            {
                foreach (int index in chosen)
                {
                    var gear = campaign.Add(GearKind.CompanyReward);
                    gear.External = Rules.CompanyNames[index];
                    draw.RewardSerials.Add(gear.Serial);
                }
                draw.RewardSerial = draw.RewardSerials[0];
            })) return;
        }
        if (draw.Prize.Kind == PrizeKind.Money || parcel)
        {
            // checked makes an overflowing payout throw instead of wrapping; UpdateDraw logs the
            // error and tries again on a later tick.
            int amount = checked(draw.BaseMoney * (parcel ? Rules.ParcelMoneyMultiplier(draw.TokenKind == GearKind.SuperToken) : draw.Prize.Multiplier));
            var token = campaign.Find(draw.Token);
            var previous = campaign.Receipt;
            draw.Paid = true;
            token.Status = TokenStatus.Consumed;
            campaign.Receipt = Receipt(draw);
            bool paid;
            // The wallet grant receives the draw id, its participants, the amount and the campaign
            // JSON with the draw already marked paid.
            try { paid = draw.Backend == "wallet" ? Wallet.Grant(draw.Id, draw.People.ToArray(), amount, Json()) : CreditTerminal(amount); }
            catch { draw.Paid = false; token.Status = TokenStatus.Reserved; campaign.Receipt = previous; throw; }
            if (!paid) { draw.Paid = false; token.Status = TokenStatus.Reserved; campaign.Receipt = previous; return; }
            BroadcastNotice((parcel ? "Company parcel: collect " + draw.RewardSerials.Count + " items. Bonus: " : "Crew reward: ") + amount +
                (draw.Backend == "wallet" ? " BM per participant." : " terminal credits."));
        }
        else
        {
            if (!Change(() =>
            {
                var reward = campaign.Add((GearKind)draw.Prize.Index);
                draw.RewardSerial = reward.Serial;
                draw.Paid = true;
                campaign.Find(draw.Token).Status = TokenStatus.Consumed;
                campaign.Receipt = Receipt(draw);
            })) return;
            BroadcastNotice("Reward ready. Collect " + PrizeLabel(draw) + ".");
        }
        Logger.LogInfo("Reward committed: " + draw.Id + ", " + PrizeLabel(draw));
    }

    /// <summary>
    /// Indices of parcel names whose item is installed.
    /// </summary>
    int[] AvailableCompanyItems() => Enumerable.Range(0, Rules.CompanyNames.Length).Where(i => CompanyItem(Rules.CompanyNames[i])).ToArray();

    /// <summary>
    /// Receipt summary: the money amount or parcel bonus, the item count (0 for money, 1 for gear)
    /// and the number of distinct members.
    /// </summary>
    static RewardReceipt Receipt(DrawRecord draw)
    {
        bool amount = draw.Prize.Kind == PrizeKind.Money;
        bool parcel = draw.Prize.Kind == PrizeKind.CompanyItem;
        return new RewardReceipt
        {
            Id = draw.Id,
            Backend = draw.Backend,
            Token = draw.Token,
            Quota = draw.Quota,
            Amount = amount ? checked(draw.BaseMoney * draw.Prize.Multiplier) : parcel
                ? checked(draw.BaseMoney * Rules.ParcelMoneyMultiplier(draw.TokenKind == GearKind.SuperToken)) : 0,
            Items = amount ? 0 : parcel ? draw.RewardIds().Length : 1,
            Item = amount ? "EMPLOYEE BONUS" : parcel ? "COMPANY PARCEL"
                : Rules.GearNames[draw.Prize.Index].ToUpperInvariant(),
            Members = draw.People.Distinct().Count()
        };
    }

    /// <summary>
    /// Clears a paid reward draw once every reward record is claimed.
    /// </summary>
    void ClearCollectedDraw()
    {
        var draw = campaign.Draw;
        if (draw is not { Paid: true, RewardSerial: > 0 } ||
            !draw.RewardIds().All(serial => campaign.Find(serial)?.Claimed == true)) return;
        if (Change(() => campaign.Draw = null)) Broadcast();
    }

    /// <summary>
    /// Adds credits, capped at 10000000, by writing them together with the campaign JSON into the
    /// slot file in one sync. It reuses Easy Save's cached file when one exists. On failure the
    /// cached values are put back and the error rethrown; after success the terminal and clients
    /// are updated, and a failed client notification is only logged. Returns false when there is no
    /// terminal.
    /// </summary>
    bool CreditTerminal(int amount)
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (!terminal) return false;
        int credits = (int)Math.Min(10000000L, (long)terminal.groupCredits + amount);
        ES3File file = null;
        bool cached = ES3File.cachedFiles != null && ES3File.cachedFiles.TryGetValue(slot, out file);
        if (!cached) file = new ES3File(slot);
        string previousCampaign = file.Load<string>(SaveKey, (string)null);
        int previousCredits = file.Load<int>("GroupCredits", terminal.groupCredits);
        try
        {
            file.Save(SaveKey, Json());
            file.Save("GroupCredits", credits);
            file.Sync(new ES3Settings(slot, (ES3Settings)null) { location = ES3.Location.File });
        }
        catch
        {
            if (cached)
            {
                if (previousCampaign == null) file.DeleteKey(SaveKey); else file.Save(SaveKey, previousCampaign);
                file.Save("GroupCredits", previousCredits);
            }
            throw;
        }
        terminal.groupCredits = credits;
        try { terminal.SyncGroupCreditsClientRpc(credits, -1); }
        catch (Exception e) { Logger.LogWarning("Reward credits committed; client notification failed: " + e); }
        return true;
    }

    /// <summary>
    /// Tokens cannot be placed on the sale counter; other items pass.
    /// </summary>
    [HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter))]
    static class RefuseTokenPatch
    {
        static bool Prefix(PlayerControllerB __0)
        {
            var item = __0?.currentlyHeldObjectServer?.GetComponent<NagroItem>();
            return !item || item.Kind > GearKind.SuperToken;
        }
    }

    /// <summary>
    /// Server-side check enforcing the same rule on the desk RPC.
    /// </summary>
    [HarmonyPatch(typeof(DepositItemsDesk), "AddObjectToDeskServerRpc")]
    static class RefuseTokenServerPatch
    {
        static bool Prefix(NetworkObjectReference __0)
        {
            return !(__0.TryGet(out var network) && network.GetComponent<NagroItem>() is { Kind: <= GearKind.SuperToken });
        }
    }

    /// <summary>
    /// Captures the quota count, target and fulfilled total before the sale, then reports the sale
    /// with the sold amount added, capped at int.MaxValue.
    /// </summary>
    [HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.SellAndDisplayItemProfits))]
    static class SalePatch
    {
        static void Prefix(out int[] __state)
        {
            var time = TimeOfDay.Instance;
            __state = time ? [time.timesFulfilledQuota, time.profitQuota, time.quotaFulfilled] : null;
        }
        static void Postfix(int __0, int[] __state)
        {
            if (Instance && Instance.Server && __state != null && __0 > 0)
                Instance.Sale(__state[0], __state[1], (int)Math.Min(int.MaxValue, (long)__state[2] + __0));
        }
    }
    /// <summary>
    /// Saves the campaign before each game ship save.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    static class SaveCampaignPatch
    {
        static void Prefix() { if (Instance && Instance.Server) Instance.Save(); }
    }

    /// <summary>
    /// A game reset on the host starts a fresh campaign and saves it.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    static class ResetCampaignPatch
    {
        static void Postfix()
        {
            if (!Instance || !Instance.Server) return;
            Instance.ResetAutomaticRevival();
            Instance.campaign = new Campaign();
            Instance.Save();
        }
    }

    /// <summary>
    /// Creates the runtime and registers the items before the network manager starts.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    static class RegisterPatch
    {
        static void Prefix() => EnsureRuntime().RegisterItems();
    }

    /// <summary>
    /// Runs the counter layer swap before the local player's grab and hover checks.
    /// </summary>
    [HarmonyPatch]
    static class CounterPickupPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
            yield return AccessTools.Method(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
        }

        static void Prefix(PlayerControllerB __instance)
        {
            if (Instance && __instance == Local) Instance.UpdateCounterPickup();
        }
    }

    /// <summary>
    /// Gear save data holds the campaign serial instead of the game's value.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "GetItemDataToSave")]
    static class SaveGearPatch
    {
        static bool Prefix(GrabbableObject __instance, ref int __result)
        {
            if (__instance.GetComponent<NagroItem>() is not { } item) return true;
            __result = item.Serial;
            return false;
        }
    }
    /// <summary>
    /// Loading writes the serial back and, on the host, maps it in live; the game's own loading is
    /// skipped for gear.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
    static class LoadGearPatch
    {
        static bool Prefix(GrabbableObject __instance, int __0)
        {
            if (__instance.GetComponent<NagroItem>() is not { } item) return true;
            item.Serial = __0;
            if (Instance && Instance.Server && __0 > 0) Instance.live[__0] = __instance;
            return false;
        }
        static void Postfix(GrabbableObject __instance) => RestoreParcelFlags(__instance);
    }

    /// <summary>
    /// Parcel hide flags are also cleared when the prop starts.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Start))]
    static class ParcelStartPatch
    {
        static void Postfix(GrabbableObject __instance) => RestoreParcelFlags(__instance);
    }

    /// <summary>
    /// Vault and rift owners get the Q/E use binding, and tips are refreshed on equip.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
    static class EquipPatch
    {
        static void Postfix(GrabbableObject __instance)
        {
            if (__instance.GetComponent<NagroItem>() is not { } item || !__instance.IsOwner || !__instance.playerHeldBy) return;
            __instance.playerHeldBy.equippedUsableItemQE = item.Kind == GearKind.GravityVault || item.Kind == GearKind.FreightRift;
            VaultTips(item);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetControlTipsForItem))]
    static class VaultTipsPatch
    {
        static void Postfix(GrabbableObject __instance) => VaultTips(__instance.GetComponent<NagroItem>());
    }

    /// <summary>
    /// The vault display follows the item's mesh visibility.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "EnableItemMeshes")]
    static class VaultMeshesPatch
    {
        static void Postfix(GrabbableObject __instance, bool __0)
        {
            if (__instance.GetComponent<NagroItem>() is { Kind: GearKind.GravityVault })
                __instance.GetComponentInChildren<VaultDisplay>(true)?.SetVisibility(__0);
        }
    }

    /// <summary>
    /// Forwards the owner's activation to the host, marked as a release when the second argument is
    /// false; the aim vector is sent only for the rift.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
    static class ActivatePatch
    {
        static void Postfix(GrabbableObject __instance, bool __1)
        {
            var item = __instance.GetComponent<NagroItem>();
            if (Instance && item && __instance.IsOwner && item.Kind > GearKind.SuperToken)
                Instance.Send(new Request { Op = "gear", Object = __instance.NetworkObjectId, Release = !__1,
                    Aim = item.Kind == GearKind.FreightRift && Local ? P(Local.gameplayCamera.transform.forward) : null });
        }
    }

    /// <summary>
    /// Forwards the owner's interaction as a secondary use request when the first argument is
    /// false.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemInteractLeftRightOnClient))]
    static class SecondaryPatch
    {
        static void Postfix(GrabbableObject __instance, bool __0)
        {
            var item = __instance.GetComponent<NagroItem>();
            if (!__0 && Instance && item && __instance.IsOwner)
                Instance.Send(new Request { Op = "secondary", Object = __instance.NetworkObjectId });
        }
    }

    /// <summary>
    /// Skips the game's tertiary-use handler while holding the vault or the rift.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
    static class PreserveInteractionKeyPatch
    {
        static bool Prefix(PlayerControllerB __instance)
        {
            var item = __instance.currentlyHeldObjectServer?.GetComponent<NagroItem>();
            return !item || item.Kind != GearKind.GravityVault && item.Kind != GearKind.FreightRift;
        }
    }

    /// <summary>
    /// Releasing the use button while holding the kit cancels its channel on the host.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
    static class CancelKitPatch
    {
        static void Prefix(PlayerControllerB __instance)
        {
            var held = __instance.currentlyHeldObjectServer;
            var item = held ? held.GetComponent<NagroItem>() : null;
            if (Instance && __instance == Local && item && item.Kind == GearKind.LastShiftKit)
                Instance.Send(new Request { Op = "gear", Object = held.NetworkObjectId, Release = true });
        }
    }
}
