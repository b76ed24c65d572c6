// Stand-in for the game's own types (the company building's desk, players, items, rounds, the
// terminal and the day clock): plain objects with only the members that the mod calls, doing
// what the game does with them. Methods that the mod patches are real, non-inlined methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public int itemId, creditsWorth, minValue, maxValue;
    public GameObject spawnPrefab;
    public float weight = 1, verticalOffset;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public bool isScrap, requiresBattery, itemIsTrigger, twoHanded, twoHandedAnimation, automaticallySetUsingPower, disallowUtilitySlot,
        itemSpawnsOnGround, canBeGrabbedBeforeGameStart, usableInSpecialAnimations, holdButtonUse, syncUseFunction, syncInteractLRFunction, saveItemVariable;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public Sprite itemIcon;
}
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }
public class SelectableLevel : ScriptableObject { public string sceneName; public bool planetHasTime; public float DaySpeedMultiplier = 1; }
public class Battery { public bool empty; public float charge; public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; } }
public enum CauseOfDeath { Unknown }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool grabbable = true, isHeld, isHeldByEnemy, isPocketed, isInFactory = true, isInElevator, isInShipRoom, deactivated;
    public int scrapValue;
    public float useCooldown;
    public Battery insertedBattery;
    public MeshRenderer mainObjectRenderer;
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    public void DiscardItemOnClient() { if (playerHeldBy) playerHeldBy.currentlyHeldObjectServer = null; isHeld = false; playerHeldBy = null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void EquipItem() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void LoadItemSaveData(int saveData) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual int GetItemDataToSave() => 0;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SetControlTipsForItem() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ItemInteractLeftRightOnClient(bool right) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EnableItemMeshes(bool enable) { foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = enable; }
}
public class PhysicsProp : GrabbableObject { }
public class ShotgunItem : GrabbableObject
{
    /// <summary>
    /// The shotgun methods have empty bodies in this stub, so nothing is fired or hit, unlike the
    /// game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShootGunAndSync(bool heldByPlayer) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShootGunServerRpc(Vector3 shotgunPosition, Vector3 shotgunForward) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShootGunClientRpc(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}
public class GiftBoxItem : GrabbableObject { }
public class LungProp : GrabbableObject { public bool isLungDocked, isLungDockedInElevator, isLungPowered; }
public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public NavMeshAgent agent;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
}
public class MonsterAnimation { public Animator monsterAnimator; }

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new();
    public GameObject deskObjectsContainer;
    public Collider triggerCollider;
    public InteractTrigger triggerScript;
    public MonsterAnimation[] monsterAnimations = Array.Empty<MonsterAnimation>();
    public bool attacking, inGrabbingObjectsAnimation;
    bool inSellingItemsAnimation;
    public float killAnimationTimer;
    /// <summary>The player lays the held item on the counter and asks the host to take it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        var held = playerWhoTriggered.currentlyHeldObjectServer;
        if (!held) return;
        held.DiscardItemOnClient();
        held.transform.SetParent(deskObjectsContainer.transform, true);
        // This and the other Rpc-named methods here are plain calls that run in the caller's
        // process. In the game, a client's server RPC is sent to the host instead.
        AddObjectToDeskServerRpc(held.NetworkObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject)
    {
        if (grabbableObjectNetObject.TryGet(out var network) && network.GetComponent<GrabbableObject>() is { } prop && !itemsOnCounter.Contains(prop)) itemsOnCounter.Add(prop);
    }
    /// <summary>The host sells what lies on the counter at its scrap value.</summary>
    public void SellItemsOnServer()
    {
        if (!IsServer || itemsOnCounter.Count == 0) return;
        // Sums the plain scrap values, while the game scales the sum by the company's buying rate
        // for the day.
        int profit = itemsOnCounter.Where(prop => prop).Sum(prop => prop.scrapValue);
        SellAndDisplayItemProfits(profit, FindObjectOfType<Terminal>().groupCredits + profit);
    }
    /// <summary>Pays the credits, counts the profit towards the quota and takes the sold items away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellAndDisplayItemProfits(int profit, int newGroupCredits)
    {
        FindObjectOfType<Terminal>().groupCredits = newGroupCredits;
        TimeOfDay.Instance.quotaFulfilled += profit;
        foreach (var prop in itemsOnCounter) if (prop) Destroy(prop.gameObject);
        itemsOnCounter.Clear();
    }
    /// <summary>
    /// Update, Attack, AttackPlayersClientRpc and the grab and patience calls below have empty
    /// bodies here. The game's desk keeps its behaviour in them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Attack() { }
    /// <summary>The Company's attack: the desk is attacking for five seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void AttackPlayersServerRpc() { attacking = true; StartCoroutine(EndAttack()); }
    IEnumerator EndAttack() { yield return new WaitForSeconds(5); attacking = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AttackPlayersClientRpc() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CollisionDetect(Collider other) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CheckAnimationGrabPlayerServerRpc(int monsterAnimationID, int playerID) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ConfirmAnimationGrabPlayerClientRpc(int monsterAnimationID, int playerID) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPatienceServerRpc(float valueChange) { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    /// <summary>The round's item list takes the items registered through LethalLib, as LethalLib does when the round wakes.</summary>
    void Awake() { Instance = this; allItemsList.itemsList.AddRange(LethalLib.Modules.Items.Registered.Except(allItemsList.itemsList)); }
    /// <summary>The host brings back the items saved in the ship on its save file.</summary>
    void Start() { if (IsServer) LoadShipGrabbableItems(); }
    void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        // Every ship item sits under one key as a float array of item index, scrap value, save
        // data and position. The game keeps ids, positions, scrap values and save data under
        // separate keys, so these files do not match its saves.
        var saved = ES3.Load(GameNetworkManager.ShipItemsKey, file, Array.Empty<float[]>());
        foreach (var entry in saved)
        {
            var item = allItemsList.itemsList[(int)entry[0]];
            var prop = Instantiate(item.spawnPrefab, new Vector3(entry[3], entry[4], entry[5]), Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            prop.isInShipRoom = prop.isInElevator = true;
            prop.NetworkObject.Spawn();
            if (item.isScrap) prop.SetScrapValue((int)entry[1]);
            if (item.saveItemVariable) prop.LoadItemSaveData((int)entry[2]);
        }
    }
    public AllItemsList allItemsList = new();
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public Transform elevatorTransform, playersContainer;
    public Transform[] playerSpawnPositions = Array.Empty<Transform>();
    public Camera activeCamera;
    public SelectableLevel currentLevel;
    public int currentLevelID, randomMapSeed, livingPlayers, collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
    public bool allPlayersDead, inShipPhase, isChallengeFile, shipHasLanded, shipIsLeaving, shipLeftAutomatically;
    public List<Component> CurrentPlayerPhysicsRegions = new();
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
    /// <summary>Starts the departure once; the game calls it when the whole crew is dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShipLeaveAutomatically(bool leavingOnMidnight = false) { if (!shipIsLeaving) shipLeftAutomatically = shipIsLeaving = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReviveDeadPlayers() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    void Awake() => Instance = this;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;
    /// <summary>
    /// Empty in this stub, where the game's Start does its own startup work. Only the mod's patch
    /// on it has any effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    internal const string ShipItemsKey = "shipGrabbableItems";
    /// <summary>
    /// Writes every item of the round's item list that is not deactivated to the save file: its
    /// item id, scrap value, item save data and position.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        var list = StartOfRound.Instance.allItemsList.itemsList;
        var saved = FindObjectsOfType<GrabbableObject>().Where(prop => !prop.deactivated && list.Contains(prop.itemProperties)).Select(prop =>
            new float[] { list.IndexOf(prop.itemProperties), prop.scrapValue, prop.itemProperties.saveItemVariable ? prop.GetItemDataToSave() : 0,
                prop.transform.position.x, prop.transform.position.y, prop.transform.position.z }).ToArray();
        ES3.Save(ShipItemsKey, saved, currentSaveFileName);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetSavedGameValues() { }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    void Awake() => Instance = this;
    public int profitQuota = 130, quotaFulfilled, timesFulfilledQuota, daysUntilDeadline = 3;
    public float totalTime = 900, normalizedTimeOfDay, shipLeaveAutomaticallyTime = .996f, globalTimeSpeedMultiplier = 1, currentDayTime;

    /// <summary>On the host, the day moves on each frame while the ship has landed on a level with time.</summary>
    void Update()
    {
        var round = StartOfRound.Instance;
        if (IsServer && round && round.shipHasLanded && round.currentLevel && round.currentLevel.planetHasTime) MoveGlobalTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveGlobalTime()
    {
        currentDayTime += Time.deltaTime * globalTimeSpeedMultiplier * StartOfRound.Instance.currentLevel.DaySpeedMultiplier;
        normalizedTimeOfDay = currentDayTime / totalTime;
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    /// <summary>
    /// Ignores numItemsInShip, which the game keeps as the count of items in the dropship.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) => groupCredits = newGroupCredits;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    void Awake() => Instance = this;
    public UnityEngine.UI.Image[] itemSlotIcons = Array.Empty<UnityEngine.UI.Image>();
    public UnityEngine.UI.Image itemOnlySlotIcon, holdingTwoHandedItem;
    public AudioLowPassFilter audioListenerLowPass;
    public float cadaverFilter;
    public Animator gameOverAnimator;
    /// <summary>
    /// Tips, control tips, visor cracks and the health display have empty bodies here, so nothing
    /// is shown, while the game draws them on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) { }
    public void ClearControlTips() { }
    public void RemoveSpectateUI() { }
    public void SetCracksOnVisor(float healthValue) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

/// <summary>
/// The game's player script calls InteractEarly when the interact key goes down on the trigger,
/// Interact once it has been held for timeToHold, and StopInteraction when it is let go early.
/// </summary>
public class InteractTrigger : NetworkBehaviour
{
    public class InteractEvent : UnityEvent<PlayerControllerB> { }
    public string hoverTip = "", holdTip = "", disabledHoverTip = "";
    public bool interactable = true, holdInteraction;
    public float timeToHold = .5f;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onStopInteract = new();
    PlayerControllerB holder;
    public void InteractEarly(PlayerControllerB player) { if (!interactable) return; holder = player; onInteractEarly.Invoke(player); }
    public void Interact(Transform playerTransform) { if (interactable) onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>()); holder = null; }
    public void StopInteraction() { if (holder) onStopInteract.Invoke(holder); holder = null; }
}
public class ScanNodeProperties : MonoBehaviour { public string headerText, subText; public int nodeType; }
public class DoorLock : NetworkBehaviour { }
public class DeadBodyInfo : MonoBehaviour { public GrabbableObject grabBodyObject; }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId, playerSteamId;
        public GrabbableObject currentlyHeldObjectServer, ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot, health = 100, isMovementHindered, sourcesCausingSinking;
        public DeadBodyInfo deadBody;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform thisPlayerBody, physicsParent, overridePhysicsParent, lastSyncedPhysicsParent, overrideGameOverSpectatePivot;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public Light helmetLight;
        public AudioSource statusEffectAudio;
        public Vector3 serverPlayerPosition, externalForceAutoFade;
        public Vector2 moveInputVector;
        public float carryWeight = 1, grabDistance = 3, hinderedMultiplier = 1, sinkingValue;
        public PlayerControllerB spectatedPlayerScript;
        public EnemyAI inAnimationWithEnemy, enemyWaitingForBodyRagdoll;
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom, isInElevator, isClimbingLadder, inVehicleAnimation,
            inSpecialInteractAnimation, inTerminalMenu, twoHanded, twoHandedAnimation, activatingItem, isHoldingObject, parentedToElevatorLastFrame,
            equippedUsableItemQE, bleedingHeavily, criticallyInjured, hasBeenCriticallyInjured, disableInteract, disableLookInput, disableMoveInput,
            hasBegunSpectating, holdingWalkieTalkie, speakingToWalkieTalkie, isExhausted, isUnderwater, isSinking, clampLooking, overridePoisonValue,
            voiceMuffledByEnemy, disableSyncInAnimation, freeRotationInInteractAnimation, inShockingMinigame, setPositionOfDeadPlayer;
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0) { transform.position = pos; if (withRotation) transform.rotation = Quaternion.Euler(0, rot, 0); }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) { }
        public void Crouch(bool crouch) { }
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { gObject.isInShipRoom = droppedInShipRoom; gObject.isInElevator = droppedInElevator; }
        public void DisableJetpackControlsLocally() { }
        public void ResetFallGravity() { }
        public void ResetPlayerBloodObjects(bool resetBodyParts = false) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) { }
        /// <summary>The owner's player dies and tells the host.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }
        /// <summary>The host marks the death, leaves the body where the player fell and, when no one is left alive, sends the ship away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            isPlayerDead = true; isPlayerControlled = false;
            if (spawnBody) { deadBody = new GameObject("Body of player " + playerId).AddComponent<DeadBodyInfo>(); deadBody.transform.position = transform.position + positionOffset; }
            var round = StartOfRound.Instance;
            round.livingPlayers = round.allPlayerScripts.Count(p => p && p.isPlayerControlled && !p.isPlayerDead);
            if (round.livingPlayers == 0) { round.allPlayersDead = true; round.ShipLeaveAutomatically(); }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void BeginGrabObject() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerator GrabObject() { yield break; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void DespawnHeldObjectOnClient() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void DestroyItemInSlot(int itemSlot) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetHoverTipAndCurrentInteractTrigger() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemTertiaryUse_performed(object context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateItem_canceled(object context) { }
    }
}
