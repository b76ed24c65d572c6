// The host example: does what BepInEx and the game do for the mod, and no more. BepInEx creates
// the plug-in once per process, and the game runs GameNetworkManager.Start once, in the first
// frame; the mod's runtime comes up through its own patch on that method. Each session then ends
// the last one, starts a host with a local player, loads the company building with its sale desk
// and runs frames.
using System;
using System.Linq;
using GameNetcodeStuff;
using Nagrodomad;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class HostWorld
{
    static bool loaded;
    public static NetworkManager Network;
    public static StartOfRound Round;
    public static TimeOfDay Clock;
    public static Terminal Terminal;
    public static PlayerControllerB Player;
    public static DepositItemsDesk Desk;

    /// <summary>
    /// A game on the given save slot, a new save unless it is kept, hosted or joined as a client
    /// of the host listening in this process; the plug-in itself is loaded only the first time.
    /// </summary>
    public static void Start(string saveSlot = "LCSaveFile1", bool keepSave = false, bool client = false)
    {
        Engine.Reset();
        if (!keepSave) ES3.DeleteFile(saveSlot);
        if (!loaded)
        {
            loaded = true;
            new GameObject("BepInEx_Manager").AddComponent<NagroLoader>();
            Engine.Assets.Add(MetalSheet());
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>());
        }
        var game = GameNetworkManager.Instance;
        game.currentSaveFileName = saveSlot;
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.itemSlotIcons = Enumerable.Range(0, 4).Select(_ => hud.gameObject.AddComponent<Image>()).ToArray();
        hud.itemOnlySlotIcon = hud.gameObject.AddComponent<Image>();
        hud.holdingTwoHandedItem = hud.gameObject.AddComponent<Image>();
        hud.audioListenerLowPass = hud.gameObject.AddComponent<AudioLowPassFilter>();
        hud.gameOverAnimator = hud.gameObject.AddComponent<Animator>();
        Engine.Frame();
        if (client) Network.StartClient(); else Network.StartHost();
        Round = Spawned<StartOfRound>("StartOfRound");
        Round.elevatorTransform = new GameObject("HangarShip").transform;
        Round.playersContainer = new GameObject("Players").transform;
        Round.playerSpawnPositions = new[] { new GameObject("Spawn 0").transform };
        Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        Round.currentLevel.sceneName = "CompanyBuilding";
        Round.currentLevelID = 3;
        Round.shipHasLanded = true;
        Clock = Spawned<TimeOfDay>("TimeOfDay");
        Terminal = Spawned<Terminal>("Terminal");
        Player = NewPlayer(Network.LocalClientId);
        Round.allPlayerScripts = new[] { Player };
        game.localPlayerController = Player;
        SceneManager.LoadScene("CompanyBuilding", LoadSceneMode.Additive);
        var floor = new GameObject("Company floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(60, 1, 60);
        floor.center = new Vector3(0, -.5f, 0);
        Desk = Spawned<DepositItemsDesk>("DepositCounter");
        Desk.transform.position = new Vector3(0, 0, 5);
        var counter = new GameObject("Counter trigger").AddComponent<BoxCollider>();
        counter.transform.SetParent(Desk.transform, false);
        counter.transform.localPosition = new Vector3(0, 1.2f, 0);
        counter.size = new Vector3(2, .2f, 1);
        Desk.triggerCollider = counter;
        Desk.deskObjectsContainer = new GameObject("Desk objects");
        Desk.deskObjectsContainer.transform.SetParent(Desk.transform, false);
        Run(.1f);
    }

    /// <summary>
    /// A second employee joins the session from a client in this process.
    /// </summary>
    public static PlayerControllerB Join()
    {
        var client = new GameObject("Client NetworkManager").AddComponent<NetworkManager>();
        client.StartClient();
        return Crewmate(client.LocalClientId);
    }

    /// <summary>
    /// The host's player object for the employee of a connected client.
    /// </summary>
    public static PlayerControllerB Crewmate(ulong client)
    {
        var mate = NewPlayer(client);
        Round.allPlayerScripts = Round.allPlayerScripts.Append(mate).ToArray();
        return mate;
    }

    /// <summary>
    /// A controlled player of the client at the origin, with its camera at eye height and what the
    /// game gives every player; named by the client, as the same player is in each game.
    /// </summary>
    static PlayerControllerB NewPlayer(ulong client)
    {
        var name = "Player #" + client;
        var player = Spawned<PlayerControllerB>(name);
        player.actualClientId = player.playerClientId = player.NetworkObject.OwnerClientId = client;
        player.isPlayerControlled = true;
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.gameplayCamera = new GameObject(name + " camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        player.thisPlayerBody = player.transform;
        player.statusEffectAudio = player.gameObject.AddComponent<AudioSource>();
        player.helmetLight = player.gameObject.AddComponent<Light>();
        player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
        player.mapRadarDotAnimator = player.gameObject.AddComponent<Animator>();
        return player;
    }

    /// <summary>
    /// The game's template item, which the mod copies for its own items.
    /// </summary>
    static Item MetalSheet()
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "MetalSheet";
        item.itemName = "Metal sheet";
        item.spawnPrefab = new GameObject("MetalSheet");
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<PhysicsProp>().itemProperties = item;
        new GameObject("ScanNode").AddComponent<ScanNodeProperties>().transform.SetParent(item.spawnPrefab.transform, false);
        item.spawnPrefab.SetActive(false);
        return item;
    }

    /// <summary>
    /// A game object with a network object, spawned when this is the host; on a client the
    /// host's spawn of the object of the same name spawns it.
    /// </summary>
    static T Spawned<T>(string name) where T : Component
    {
        var holder = new GameObject(name);
        var network = holder.AddComponent<NetworkObject>();
        if (Network.IsServer) network.Spawn();
        return holder.AddComponent<T>();
    }

    public static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1 / 30f) Engine.Frame(1 / 30f);
    }
}
