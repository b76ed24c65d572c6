/*
 * Adds settings and runtime support for a reward machine item. A BepInEx loader binds the settings
 * and applies every Harmony patch in the assembly. A display component copies an item's unpack and
 * cargo counters onto mesh renderers. A static freeze controller acts while
 * NagroPlugin.Instance.Frozen is set: Tick captures living enemies, projectile objects and the
 * deposit desk's monster animators, disabling their parts and recording their prior state. Pin
 * holds captured objects at their saved pose, Restore puts the recorded state back and empties the
 * caches, and patches block AI intervals, creature coroutines, desk attacks, enemy shotgun fire,
 * the day clock and enemy-caused damage.
 */
using System;
using System.Reflection;
using UnityEngine;
using Unity.Netcode;
using HarmonyLib;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using UnityEngine.AI;

namespace Nagrodomad {
	/// <summary>
	/// Plugin entry point; its dependency attribute requires LethalLib to be loaded first.
	/// </summary>
	[BepInPlugin(NagroPlugin.Id, "Prize-O-Matic", NagroPlugin.Version)]
	[BepInDependency("evaisa.lethallib", "1.2.0")]
	public sealed class NagroLoader : BaseUnityPlugin {
		internal static ManualLogSource Log;
		/// <summary>
		/// Static so any class can read the settings, but they stay null until Awake has run.
		/// </summary>
		internal static ConfigEntry<float> AttackChance, DrawVolume, VoiceVolume, IdleInterval;
		internal static ConfigEntry<bool> Announcer, IdleBehaviour, ReceiptPrinter, UniquePresentation;
		internal static Harmony Patches;

		private void Awake() {
			Log = Logger;
			AttackChance = Config.Bind("Rewards", "Company attack chance", 10f, new ConfigDescription("One independent chance per draw to trigger the Company's normal attack.", new AcceptableValueRange<float>(0f, 100f)));
			DrawVolume = Config.Bind("Audio", "Draw sound volume", .9f, new ConfigDescription("Local volume of the machine's spatial sounds.", new AcceptableValueRange<float>(0f, 1f)));
			VoiceVolume = Config.Bind("Audio", "Announcer volume", .85f, new ConfigDescription("Announcer volume relative to the machine sound volume. Zero mutes speech.", new AcceptableValueRange<float>(0f, 1f)));
			Announcer = Config.Bind("Presentation", "Corporate announcer", true, "Play the English corporate announcer through the machine loudspeaker.");
			IdleBehaviour = Config.Bind("Presentation", "Idle behaviour", true, "Allow rare idle remarks, a mechanical tap and pointer movement when a living employee is nearby. The sensor follows nearby employees.");
			IdleInterval = Config.Bind("Presentation", "Idle interval", 100f, new ConfigDescription("Average seconds between idle events, with slight variation. Events require an idle machine and a nearby living employee.", new AcceptableValueRange<float>(30f, 600f)));
			ReceiptPrinter = Config.Bind("Presentation", "Receipt printer", true, "Print the last committed reward on a decorative receipt attached to the machine. It does not occupy inventory slots.");
			UniquePresentation = Config.Bind("Presentation", "Unique reward presentation", true, "Use a mechanical approval sound, warm tray light, steam and a slower hatch opening for unique equipment.");
			Patches = new Harmony(NagroPlugin.Id);
			// PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
			// patch classes of FreezeController.
			Patches.PatchAll(typeof(NagroLoader).Assembly);
			Logger.LogInfo("Prize-O-Matic " + NagroPlugin.Version + " bootstrap configured.");
		}
	}

	// Compact display for the remaining unpacks followed by inserted cargo count.
	internal sealed class VaultDisplay : MonoBehaviour {
		NagroItem item;
		[SerializeField] internal List<MeshRenderer> Segments = new List<MeshRenderer> { }, Cargo = new List<MeshRenderer> { };
		private bool visible = true;
		int previous = -1, previousCargo = -1;

		/// <summary>
		/// Lets callers tell the display's own renderers apart from others on the same object.
		/// </summary>
		internal bool Owns(MeshRenderer renderer) { return Segments.Contains(renderer) || Cargo.Contains(renderer); }

		/// <summary>
		/// Resetting previous to -1 makes the next Refresh differ from the cached value, so every
		/// renderer is re-evaluated with the new visibility.
		/// </summary>
		internal void SetVisibility(bool show) { visible = show; previous = -1; Refresh(); }

		void LateUpdate() { Refresh(); }

		private void Refresh() {
			if(!item) item = GetComponentInParent<NagroItem>();
			// With no NagroItem found, the display shows 3 unpacks and no cargo. Unpacks outside
			// 0–3 are clamped, so 5 shows as 3.
			int count = item ? Mathf.Clamp(item.Unpacks, 0, 3) : 3, cargo = item ? item.CargoCount : 0;
			// Skips the renderer loops when neither counter has changed since the last frame.
			if(count == previous && cargo == previousCargo) return;
			previous = count;
			previousCargo = cargo;
			// Bit i of the pattern switches Segments[i]; for count 1, 0b0000110 lights only
			// Segments[1] and Segments[2].
			int pattern = count == 3 ? 0b1001111 : count == 2 ? 0b1011011 : count == 1 ? 0b0000110 : 0b0111111;
			for(int i = 0; i < Segments.Count; i++)
				if(Segments[i]) Segments[i].enabled = visible && ((pattern & 1 << i) != 0);
			// Lights the first cargo renderers in list order; with cargo 2, only Cargo[0] and
			// Cargo[1] are enabled.
			for(int i = 0; i < Cargo.Count; i++)
				if(Cargo[i]) Cargo[i].enabled = visible && i < cargo;
		}
	}

	public sealed class NagroItem : MonoBehaviour {
		public GearKind Kind;
		public int Serial;
		public float Weight = 1f;
		internal int Unpacks = 3;
		internal int CargoCount = 0;
		internal GrabbableObject Prop;
		private void Awake() { gameObject.hideFlags = HideFlags.None; Prop = GetComponent<GrabbableObject>(); }
		/// <summary>
		/// On the server, registers the grabbable under its serial in the plugin's live map;
		/// serials of 0 or below are never registered.
		/// </summary>
		private void Start() { if(Prop && Serial > 0 && NagroPlugin.Instance && NagroPlugin.Instance.Server) NagroPlugin.Instance.live[Serial] = Prop; }
	}

	// Freeze hostile movement, behaviour polling and the day clock without affecting
	// non-combat employees or deaths caused by ordinary hazards.
	internal static class FreezeController {
		private sealed class Actor { internal Behaviour[] Behaviours; internal Collider[] Colliders; internal Rigidbody[] Bodies; internal Vector3[] Velocities, Spins; internal bool[] Kinematic; internal NavMeshAgent Agent; internal EnemyAI Enemy; internal bool Stopped; internal Vector3 Position; internal Quaternion Rotation; }
		/// <summary>
		/// Wraps a coroutine so that while the freeze is active it yields null every frame without
		/// advancing. WaitForSeconds and WaitForSecondsRealtime are replaced by a countdown that
		/// only runs while unfrozen, so a 3-second wait frozen halfway still has 1.5 seconds left
		/// afterwards.
		/// </summary>
		private sealed class PausedRoutine : IEnumerator, IDisposable {
			private readonly IEnumerator source;
			private bool waiting, realtime;
			private float remaining;
			public object Current { get; private set; }
			internal PausedRoutine(IEnumerator source) { this.source = source; }
			public bool MoveNext() {
				if(Active) { Current = null; return true; }
				if(waiting) { remaining -= realtime ? Time.unscaledDeltaTime : Time.deltaTime; if(remaining > 0f) { Current = null; return true; } waiting = false; }
				if(!source.MoveNext()) return false;
				object value = source.Current;
				// The wait length is read from the private m_Seconds field; if that field cannot
				// be found, the wait becomes zero.
				if(value is WaitForSeconds wait) { remaining = waitSeconds == null ? 0f : (float)waitSeconds.GetValue(wait); realtime = false; waiting = true; Current = null; }
				else if(value is WaitForSecondsRealtime real) { remaining = real.waitTime; realtime = true; waiting = true; Current = null; }
				else Current = value is IEnumerator nested ? new PausedRoutine(nested) : value;
				return true;
			}
			public void Reset() { source.Reset(); }
			public void Dispose() { (source as IDisposable)?.Dispose(); }
		}
		private static readonly Dictionary<GameObject, Actor> actors = new Dictionary<GameObject, Actor>();
		private static readonly Dictionary<Animator, float> animators = new Dictionary<Animator, float>();
		private static readonly HashSet<AudioSource> audio = new HashSet<AudioSource>();
		private static readonly HashSet<MethodBase> registered = new HashSet<MethodBase>();
		/// <summary>
		/// Maps each original enumerator to its wrapper, so StopCoroutine called with the original
		/// still finds the running wrapper.
		/// </summary>
		private static readonly ConditionalWeakTable<IEnumerator, PausedRoutine> routines = new ConditionalWeakTable<IEnumerator, PausedRoutine>();
		private static readonly FieldInfo waitSeconds = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
		private static readonly FieldInfo shotgunEnemy = AccessTools.Field(typeof(ShotgunItem), "heldByEnemy");
		private static Harmony patcher;
		private static float nextScan;
		private static bool Active { get { return NagroPlugin.Instance && NagroPlugin.Instance.Frozen; } }
		internal static void Install(Harmony harmony) { patcher = harmony; }
		private static bool Skip() { return !Active; }

		/// <summary>
		/// For the deposit desk, only its grab-animation coroutines are wrapped. Other owners
		/// qualify if they are an enemy, a projectile type, or sit under an EnemyAI.
		/// </summary>
		private static bool CreatureRoutine(MonoBehaviour owner, IEnumerator routine) {
			if(!owner) return false;
			if(owner is DepositItemsDesk) return routine != null && routine.GetType().Name.Contains("AnimationGrabPlayer");
			return owner is EnemyAI || Projectile(owner.GetType()) || owner.GetComponentInParent<EnemyAI>();
		}
		/// <summary>
		/// Matches type names containing "Missile" or "EnemyProjectile" in any letter case, or
		/// exactly "GoreSpike".
		/// </summary>
		private static bool Projectile(Type type) { return type != null && (type.Name.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0 || type.Name.IndexOf("EnemyProjectile", StringComparison.OrdinalIgnoreCase) >= 0 || type.Name == "GoreSpike"); }

		internal static void Tick() {
			// Scans at most once every 0.1 s of unscaled time. Restore sets nextScan to 0 so the
			// following call scans at once.
			if(Time.unscaledTime < nextScan) return;
			nextScan = Time.unscaledTime + .1f;
			foreach(EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
				if(enemy && !enemy.isEnemyDead) { Capture(enemy.gameObject, enemy.agent); GearEffects.MarkFrozen(enemy.gameObject); }
			foreach(MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
				if(behaviour && Projectile(behaviour.GetType())) Capture(behaviour.gameObject, null);
			DepositItemsDesk desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
			// Monster animators are paused whenever seen, but passed to MarkFrozen only while the
			// desk is attacking.
			if(desk) foreach(MonsterAnimation monster in desk.monsterAnimations) if(monster != null && monster.monsterAnimator) { Pause(monster.monsterAnimator); if(desk.attacking) GearEffects.MarkFrozen(monster.monsterAnimator.gameObject); }
		}
		private static void Pause(Animator animator) { if(animators.ContainsKey(animator)) return; animators.Add(animator, animator.speed); animator.speed = 0f; }
		private static void Capture(GameObject root, NavMeshAgent agent) {
			// Each root is captured only once, so later scans do not overwrite the recorded
			// original state.
			if(actors.ContainsKey(root)) return;
			// Only enabled behaviours are recorded. Network behaviours other than EnemyAI, and
			// scan nodes, are left running.
			Behaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b && b.enabled && (b is EnemyAI || (!(b is NetworkBehaviour) && !(b is ScanNodeProperties)))).Cast<Behaviour>().ToArray();
			Collider[] colliders = root.GetComponentsInChildren<Collider>(true).Where(c => c && c.enabled).ToArray();
			Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
			Actor actor = new Actor { Behaviours = behaviours, Colliders = colliders, Bodies = bodies, Agent = agent, Enemy = root.GetComponent<EnemyAI>(), Velocities = bodies.Select(b => b.velocity).ToArray(), Spins = bodies.Select(b => b.angularVelocity).ToArray(), Kinematic = bodies.Select(b => b.isKinematic).ToArray() };
			actor.Position = root.transform.position; actor.Rotation = root.transform.rotation;
			// The agent's previous isStopped value is saved only when it can be queried, meaning
			// the agent is enabled and on the NavMesh.
			if(agent && agent.enabled && agent.isOnNavMesh) { actor.Stopped = agent.isStopped; agent.isStopped = true; }
			actors.Add(root, actor);
			foreach(Behaviour behaviour in behaviours) behaviour.enabled = false;
			foreach(Collider collider in colliders) collider.enabled = false;
			foreach(Rigidbody body in bodies) body.isKinematic = true;
			foreach(Animator animator in root.GetComponentsInChildren<Animator>(true)) Pause(animator);
			// Only sources that are playing are paused and recorded, so Restore never starts a
			// sound that was silent.
			foreach(AudioSource source in root.GetComponentsInChildren<AudioSource>(true)) if(source && source.isPlaying) { audio.Add(source); source.Pause(); }
		}
		internal static void Restore() {
			GearEffects.ClearFrozen();
			// GearEffects is cleared even when nothing was captured.
			if(actors.Count == 0 && animators.Count == 0 && audio.Count == 0) return;
			foreach(KeyValuePair<GameObject, Actor> pair in actors) if(pair.Key) {
				Actor actor = pair.Value;
				bool dead = actor.Enemy && actor.Enemy.isEnemyDead;
				// An enemy that died while frozen keeps its behaviours and colliders disabled and
				// its agent untouched; its rigidbodies are still restored.
				if(!dead) {
					foreach(Behaviour behaviour in actor.Behaviours) if(behaviour) behaviour.enabled = true;
					foreach(Collider collider in actor.Colliders) if(collider) collider.enabled = true;
				}
				// Saved velocities are reapplied only to bodies that were non-kinematic
				// originally.
				for(int i = 0; i < actor.Bodies.Length; i++) if(actor.Bodies[i]) { actor.Bodies[i].isKinematic = actor.Kinematic[i]; if(!actor.Kinematic[i]) { actor.Bodies[i].velocity = actor.Velocities[i]; actor.Bodies[i].angularVelocity = actor.Spins[i]; } }
				if(!dead && actor.Agent && actor.Agent.enabled && actor.Agent.isOnNavMesh) actor.Agent.isStopped = actor.Stopped;
			}
			foreach(KeyValuePair<Animator, float> pair in animators) if(pair.Key) pair.Key.speed = pair.Value;
			foreach(AudioSource source in audio) if(source) source.UnPause();
			actors.Clear(); animators.Clear(); audio.Clear(); nextScan = 0f;
		}
		/// <summary>
		/// Snaps each captured object back to its saved pose. Projectiles have no EnemyAI and are
		/// always pinned; dead enemies are not.
		/// </summary>
		internal static void Pin() { foreach(KeyValuePair<GameObject, Actor> pair in actors) if(pair.Key && (!pair.Value.Enemy || !pair.Value.Enemy.isEnemyDead)) pair.Key.transform.SetPositionAndRotation(pair.Value.Position, pair.Value.Rotation); }
		private static bool EnemyStack() {
			// Walks the current call stack, mapping a nested type such as a coroutine or lambda
			// class to its enclosing type. Any frame from an EnemyAI subtype, the desk or a
			// projectile type counts as enemy-caused.
			foreach(StackFrame frame in new StackTrace(false).GetFrames() ?? Array.Empty<StackFrame>()) {
				Type type = frame.GetMethod()?.DeclaringType;
				if(type != null && type.IsNested) type = type.DeclaringType;
				if(type != null && (typeof(EnemyAI).IsAssignableFrom(type) || type == typeof(DepositItemsDesk) || Projectile(type))) return true;
			}
			return false;
		}
		/// <summary>
		/// Only the IEnumerator overload is intercepted. Remove before Add is needed because
		/// ConditionalWeakTable.Add throws on an existing key.
		/// </summary>
		[HarmonyPatch(typeof(MonoBehaviour), "StartCoroutine", new Type[] { typeof(IEnumerator) })] private static class CoroutinePatch { private static void Prefix(MonoBehaviour __instance, ref IEnumerator __0) { if(__0 == null || __0 is PausedRoutine || !CreatureRoutine(__instance, __0)) return; IEnumerator source = __0; PausedRoutine wrapped = new PausedRoutine(source); routines.Remove(source); routines.Add(source, wrapped); __0 = wrapped; } }
		[HarmonyPatch(typeof(MonoBehaviour), "StopCoroutine", new Type[] { typeof(IEnumerator) })] private static class StopCoroutinePatch { private static void Prefix(ref IEnumerator __0) { if(__0 != null && routines.TryGetValue(__0, out PausedRoutine wrapped)) __0 = wrapped; } }
		/// <summary>
		/// Each DoAIInterval method found is patched only once, through the registered set, and
		/// only after Install has supplied a Harmony instance. Enemies that spawn during a freeze
		/// are captured at once.
		/// </summary>
		[HarmonyPatch(typeof(EnemyAI), "Start")] private static class EnemyStartPatch { private static void Postfix(EnemyAI __instance) { MethodInfo interval = AccessTools.Method(__instance.GetType(), "DoAIInterval"); if(interval != null && patcher != null && registered.Add(interval)) patcher.Patch(interval, prefix: new HarmonyMethod(typeof(FreezeController), nameof(Skip))); if(Active && !__instance.isEnemyDead) Capture(__instance.gameObject, __instance.agent); } }
		[HarmonyPatch] private static class CompanyAttackPatch { private static IEnumerable<MethodBase> TargetMethods() { foreach(string name in new[] { "Attack", "AttackPlayersServerRpc", "AttackPlayersClientRpc", "CollisionDetect", "CheckAnimationGrabPlayerServerRpc", "ConfirmAnimationGrabPlayerClientRpc", "SetPatienceServerRpc" }) yield return AccessTools.Method(typeof(DepositItemsDesk), name); } private static bool Prefix() { return !Active; } }
		/// <summary>
		/// Only shots from a shotgun held by a live EnemyAI are blocked; shotguns held by players
		/// still fire.
		/// </summary>
		[HarmonyPatch] private static class EnemyShotgunPatch { private static IEnumerable<MethodBase> TargetMethods() { foreach(string name in new[] { "ShootGun", "ShootGunAndSync", "ShootGunServerRpc", "ShootGunClientRpc" }) yield return AccessTools.Method(typeof(ShotgunItem), name); } private static bool Prefix(ShotgunItem __instance) { if(!Active) return true; var owner = shotgunEnemy?.GetValue(__instance); return !(owner is EnemyAI enemy) || !enemy; } }
		[HarmonyPatch(typeof(TimeOfDay), "MoveGlobalTime")] private static class DayPatch { private static bool Prefix() { return !Active; } }
		/// <summary>
		/// Damage and death are blocked only when an enemy, desk or projectile frame is on the
		/// stack, so other hazards still apply.
		/// </summary>
		[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")] private static class DamagePatch { private static bool Prefix() { return !Active || !EnemyStack(); } }
		[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")] private static class KillPatch { private static bool Prefix() { return !Active || !EnemyStack(); } }
		/// <summary>
		/// While frozen and attacking, Update sees a kill timer of at least 1, and the Postfix
		/// restores the stored value; a timer of 0.2 is read as 1 but remains 0.2 afterwards.
		/// </summary>
		[HarmonyPatch(typeof(DepositItemsDesk), "Update")] private static class CompanyTimerPatch { private static void Prefix(DepositItemsDesk __instance, out float __state) { __state = __instance.killAnimationTimer; if(Active && __instance.attacking) __instance.killAnimationTimer = Mathf.Max(1f, __state); } private static void Postfix(DepositItemsDesk __instance, float __state) { if(Active) __instance.killAnimationTimer = __state; } }
	}
}
