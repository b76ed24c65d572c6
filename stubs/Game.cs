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

public class Item : ScriptableObject { }
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }
public class GrabbableObject : NetworkBehaviour { }
public class PhysicsProp : GrabbableObject { }
public class ShotgunItem : GrabbableObject { }
public class GiftBoxItem : GrabbableObject { }
public class LungProp : GrabbableObject { }
public class EnemyAI : NetworkBehaviour { }
public class DepositItemsDesk : NetworkBehaviour { }
public class StartOfRound : NetworkBehaviour { public static StartOfRound Instance; public AllItemsList allItemsList = new(); }
public class GameNetworkManager : MonoBehaviour { public static GameNetworkManager Instance; }
public class TimeOfDay : NetworkBehaviour { public static TimeOfDay Instance; }
public class Terminal : NetworkBehaviour { }
public class HUDManager : NetworkBehaviour { public static HUDManager Instance; }
public class InteractTrigger : NetworkBehaviour { }
public class ScanNodeProperties : MonoBehaviour { }
public class DoorLock : NetworkBehaviour { }
public class DeadBodyInfo : MonoBehaviour { }
namespace GameNetcodeStuff { public class PlayerControllerB : NetworkBehaviour { } }
