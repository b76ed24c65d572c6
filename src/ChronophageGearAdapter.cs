/*
 * Freezes hostile creatures and enemy projectiles while the plugin's Frozen flag is set, and draws
 * cyan time-lock graphics over them. FreezeController.Tick scans the scene at intervals and passes
 * each new creature to Capture, which records and disables its behaviours, colliders, physics,
 * navigation, animation and audio. It also registers each creature with GearEffects.MarkFrozen so
 * an orbiting outline follows it. Restore reverses every snapshot and clears the outlines. Harmony
 * patches wrap creature coroutines so they stall while frozen, and they block AI intervals, desk
 * attacks, enemy shotgun fire, the day clock and enemy-caused player damage. GearEffects.Tick
 * animates the outlines and pulses on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace Nagrodomad
{
    /// <summary>
    /// Owns the time-lock visuals. Frozen-creature marks are keyed by target object and core pulses
    /// are kept in a list; each one draws its strokes as quads in its own Ribbons mesh, which Tick
    /// rewrites.
    /// </summary>
    internal static class GearEffects
    {
        /// <summary>
        /// The clip is built on the first CorePulse call and reused by every later pulse.
        /// </summary>
        private static AudioClip snap;
        private static readonly Dictionary<GameObject, Mark> marks = new Dictionary<GameObject, Mark>();
        private static readonly List<Pulse> pulses = new List<Pulse>();
        /// <summary>
        /// This count can include marks whose targets were destroyed, until the next Tick prunes
        /// them.
        /// </summary>
        internal static int FrozenCount => marks.Count;

        /// <summary>
        /// Does nothing for a target that already has a live mark. A mark whose ribbon root was
        /// destroyed elsewhere is disposed and rebuilt.
        /// </summary>
        internal static void MarkFrozen(GameObject target)
        {
            if (!target) return;
            if (marks.TryGetValue(target, out Mark old))
            {
                if (old.View.Alive) return;
                old.View.Dispose();
                marks.Remove(target);
            }
            // Bounds come only from enabled, active renderers; line and particle renderers are
            // left out of the size.
            var renderers = target.GetComponentsInChildren<Renderer>()
                .Where(r => r && r.enabled && r.gameObject.activeInHierarchy && !(r is LineRenderer) && !(r is ParticleSystemRenderer)).ToArray();
            // If no renderer qualifies, a 1×2×1 box centred one unit above the pivot is used
            // instead.
            var bounds = new Bounds(target.transform.position + Vector3.up, new Vector3(1f, 2f, 1f));
            if (renderers.Length > 0) { bounds = renderers[0].bounds; foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds); }
            // Twelve quads: ten orbit strokes (indices 0–9) and two pause bars (10–11). Offset is
            // stored in target-local space so the mark follows the target's movement and rotation.
            // For example, extents x=.5 and z=.3 give a radius of .7, clamped to [.45, 8].
            marks.Add(target, new Mark { View = new Ribbons("Time-locked creature", 12),
                Offset = target.transform.InverseTransformPoint(bounds.center),
                Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + .2f, .45f, 8f),
                Height = Mathf.Clamp(bounds.size.y, .8f, 25f) });
        }

        /// <summary>
        /// Spawns a 1.05 s ring at a world point. It uses 26 quads: 24 ring strokes plus two pause
        /// bars at indices 24–25. Tick removes the pulse once that time has passed.
        /// </summary>
        internal static void CorePulse(Vector3 point, float volume)
        {
            var pulse = new Pulse { View = new Ribbons("Overtime Core activation", 26), Started = Time.unscaledTime };
            pulse.View.Root.transform.position = point; pulses.Add(pulse);
            if (!snap)
            {
                // One second of mono samples at 22050 Hz, so the clip ends before the 1.05 s pulse
                // is destroyed.
                var wave = new float[22050];
                for (var i = 0; i < wave.Length; i++)
                {
                    double t = i / 22050.0;
                    // The phase 460t−165t² gives a sweep falling from 460 Hz at t=0 to 130 Hz at
                    // t=1, mixed with a steady 75 Hz tone. It rises to full level over the first
                    // 1/150 s, then decays as e^(−5t).
                    wave[i] = (float)((Math.Sin(Math.PI * 2 * (460 * t - 165 * t * t)) * .48 + Math.Sin(Math.PI * 2 * 75 * t) * .25) *
                        Math.Min(1, t * 150) * Math.Exp(-t * 5));
                }
                snap = AudioClip.Create("Overtime Core time snap", wave.Length, 1, 22050, false);
                snap.SetData(wave, 0);
            }
            // The source sits on the pulse root, so disposing the pulse destroys it.
            var source = pulse.View.Root.AddComponent<AudioSource>();
            // Fully 3D sound with linear falloff, audible out to 30 units.
            source.spatialBlend = 1; source.minDistance = 4; source.maxDistance = 30;
            source.rolloffMode = AudioRolloffMode.Linear; source.volume = volume; source.PlayOneShot(snap);
        }

        internal static void Tick()
        {
            // Unscaled time keeps the effects moving even if Time.timeScale is changed.
            float now = Time.unscaledTime;
            // Loops over a copy so entries can be removed while looping.
            foreach (var item in marks.ToArray())
            {
                // A mark is dropped when its target or its ribbon root no longer exists.
                if (!item.Key || !item.Value.View.Alive) { item.Value.View.Dispose(); marks.Remove(item.Key); continue; }
                var view = item.Value.View;
                view.Root.transform.position = item.Key.transform.TransformPoint(item.Value.Offset);
                for (int i = 0; i < 10; i++)
                {
                    // The ten strokes are spaced 0.2π (36°) apart and rotate at 1.8 rad/s. Each
                    // covers a .24 rad arc, and its height swings within ±0.42 × Height.
                    float angle = now * 1.8f + i * Mathf.PI * .2f, y = Mathf.Sin(i * 2.1f + now * .8f) * item.Value.Height * .42f;
                    var a = new Vector3(Mathf.Cos(angle) * item.Value.Radius, y, Mathf.Sin(angle) * item.Value.Radius);
                    var b = new Vector3(Mathf.Cos(angle + .24f) * item.Value.Radius, y + .05f, Mathf.Sin(angle + .24f) * item.Value.Radius);
                    view.Line(i, a, b, .014f);
                }
                // The pause bars sit above the centre, at 0.6 × Height + 0.1.
                PauseBars(view, 10, item.Value.Height * .6f + .1f, .14f, .026f); view.Flush();
            }
            foreach (var pulse in pulses.ToArray())
            {
                // As age goes from 0 to 1.05, the radius grows from .16 to about 4.36, and the
                // width and bar size fall linearly to zero.
                float age = now - pulse.Started;
                if (!pulse.View.Alive || age >= 1.05f) { pulse.View.Dispose(); pulses.Remove(pulse); continue; }
                // The ring lies in the camera's right/up plane so it faces the viewer. It falls
                // back to the world axes when there is no camera.
                var camera = NagroPlugin.Local ? NagroPlugin.Local.gameplayCamera : Camera.main;
                var right = camera ? camera.transform.right : Vector3.right;
                var up = camera ? camera.transform.up : Vector3.up;
                for (int i = 0; i < 24; i++)
                {
                    // Twenty-four strokes spaced π/12 (15°) apart go all the way around the
                    // circle, each covering a .16 rad arc.
                    float angle = i * Mathf.PI / 12, radius = .16f + age * 4;
                    var fromOffset = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                    var toOffset = (right * Mathf.Cos(angle + .16f) + up * Mathf.Sin(angle + .16f)) * radius;
                    pulse.View.Line(i, fromOffset, toOffset, (1 - age / 1.05f) * .035f);
                }
                PauseBars(pulse.View, 24, 0, .18f * (1 - age / 1.05f), .04f * (1 - age / 1.05f)); pulse.View.Flush();
            }
        }

        /// <summary>
        /// Writes two upright bars into quads first and first+1. They are spaced along the camera's
        /// right axis at ±0.65 × height, each spans 2 × height along camera up, and both are lifted
        /// by y along world up.
        /// </summary>
        private static void PauseBars(Ribbons view, int first, float y, float height, float width)
        {
            var camera = NagroPlugin.Local ? NagroPlugin.Local.gameplayCamera : Camera.main;
            var right = camera ? camera.transform.right : Vector3.right;
            var up = camera ? camera.transform.up : Vector3.up;
            for (int bar = 0; bar < 2; bar++)
            {
                var center = right * ((bar == 0 ? -1 : 1) * height * .65f) + Vector3.up * y;
                view.Line(first + bar, center - up * height, center + up * height, width);
            }
        }

        /// <summary>
        /// ClearFrozen removes only the creature marks; Clear also removes active pulses.
        /// </summary>
        internal static void ClearFrozen() { foreach (var mark in marks.Values) mark.View.Dispose(); marks.Clear(); }
        internal static void Clear() { ClearFrozen(); foreach (var pulse in pulses) pulse.View.Dispose(); pulses.Clear(); }

        /// <summary>
        /// Holds a single mesh of count quads. Each quad is indexed with both windings so it can be
        /// seen from either side. Layer 2 is Unity's built-in Ignore Raycast layer.
        /// </summary>
        private sealed class Ribbons : IDisposable
        {
            internal readonly GameObject Root;
            private readonly Mesh mesh;
            private readonly Vector3[] vertices;
            internal bool Alive => Root;
            internal Ribbons(string name, int count)
            {
                Root = new GameObject(name) { layer = 2 };
                // Four vertices per quad. All start at the origin, so quads that are never written
                // stay degenerate and draw nothing.
                vertices = new Vector3[count * 4];
                var triangles = new int[count * 12];
                for (int i = 0; i < count; i++)
                {
                    int vertex = i * 4, triangle = i * 12;
                    // The first six indices form the front pair of triangles, and the last six
                    // form the same triangles in reverse order.
                    Array.Copy(new[] { vertex, vertex + 1, vertex + 2, vertex, vertex + 2, vertex + 3,
                        vertex + 2, vertex + 1, vertex, vertex + 3, vertex + 2, vertex }, 0, triangles, triangle, 12);
                }
                mesh = new Mesh { name = name, vertices = vertices, triangles = triangles };
                // Marked dynamic because Flush rewrites the vertices on every Tick.
                mesh.MarkDynamic(); Root.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = Root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = PrizeSymbols.Ink("Time lock cyan", new Color(.32f, .85f, 1));
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            }
            /// <summary>
            /// Writes quad index as a band from one point to the other. The band is widened along
            /// the cross product of the segment and the camera's forward axis, so it faces the
            /// camera. index must be below the constructor's count.
            /// </summary>
            internal void Line(int index, Vector3 from, Vector3 to, float width)
            {
                var camera = NagroPlugin.Local ? NagroPlugin.Local.gameplayCamera : Camera.main;
                var side = Vector3.Cross(to - from, camera ? camera.transform.forward : Vector3.forward).normalized * width;
                // The cross product is zero when the segment is zero-length or points along the
                // view direction, so world right is used instead.
                if (side.sqrMagnitude < 1e-6f) side = Vector3.right * width;
                int vertex = index * 4;
                vertices[vertex] = from - side; vertices[vertex + 1] = from + side;
                vertices[vertex + 2] = to + side; vertices[vertex + 3] = to - side;
            }
            /// <summary>
            /// Line calls only change the local array; nothing shows until Flush uploads it.
            /// Recalculating bounds keeps the mesh from being culled with stale bounds.
            /// </summary>
            internal void Flush() { mesh.vertices = vertices; mesh.RecalculateBounds(); }
            /// <summary>
            /// A mesh made with new Mesh is not destroyed along with its GameObject, so both are
            /// destroyed here.
            /// </summary>
            public void Dispose() { if (Root) UnityEngine.Object.Destroy(Root); if (mesh) UnityEngine.Object.Destroy(mesh); }
        }

        private sealed class Mark { internal Ribbons View; internal Vector3 Offset; internal float Radius, Height; }
        private sealed class Pulse { internal Ribbons View; internal float Started; }
    }

    /// <summary>
    /// All state is static and shared by the patches. The snapshots live until Restore, and Active
    /// reflects the plugin's Frozen flag.
    /// </summary>
    internal static class FreezeController
    {
        private static readonly Dictionary<GameObject, Actor> actors = new Dictionary<GameObject, Actor>();
        private static readonly Dictionary<Animator, float> animators = new Dictionary<Animator, float>();
        private static readonly HashSet<AudioSource> audio = new HashSet<AudioSource>();
        /// <summary>
        /// Prevents the same DoAIInterval method from being patched again when more enemies of that
        /// type start.
        /// </summary>
        private static readonly HashSet<MethodBase> registered = new HashSet<MethodBase>();
        /// <summary>
        /// Maps each original enumerator to its wrapper so StopCoroutine(original) can find it.
        /// Weak keys let entries go away along with their enumerators.
        /// </summary>
        private static readonly ConditionalWeakTable<IEnumerator, PausedRoutine> routines = new ConditionalWeakTable<IEnumerator, PausedRoutine>();
        /// <summary>
        /// The private duration field of WaitForSeconds. If it is not found, waits of that kind
        /// count as zero.
        /// </summary>
        private static readonly FieldInfo waitSeconds = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
        private static readonly FieldInfo shotgunEnemy = AccessTools.Field(typeof(ShotgunItem), "heldByEnemy");
        private static float nextScan;
        private static Harmony patcher;
        private static bool Active => NagroPlugin.Instance && NagroPlugin.Instance.Frozen;

        internal static void Install(Harmony harmony) { patcher = harmony; }
        /// <summary>
        /// Used as a Harmony prefix; returning false skips the original method while frozen.
        /// </summary>
        private static bool Skip() { return !Active; }
        /// <summary>
        /// For the deposit desk, only coroutines whose enumerator type name contains
        /// "AnimationGrabPlayer" count. Otherwise enemies, projectile types and anything under an
        /// EnemyAI parent count.
        /// </summary>
        private static bool CreatureRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner) return false;
            if (owner is DepositItemsDesk)
                return routine != null && routine.GetType().Name.Contains("AnimationGrabPlayer");
            return owner is EnemyAI || Projectile(owner.GetType()) || owner.GetComponentInParent<EnemyAI>();
        }
        /// <summary>
        /// "Missile" and "EnemyProjectile" match as case-insensitive substrings; "GoreSpike" must
        /// match exactly.
        /// </summary>
        private static bool Projectile(Type type)
        {
            return type != null && (type.Name.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.Name.IndexOf("EnemyProjectile", StringComparison.OrdinalIgnoreCase) >= 0 || type.Name == "GoreSpike");
        }

        internal static void Tick()
        {
            // Runs at most once every 0.1 s of unscaled time. Restore resets nextScan so the next
            // call scans right away.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .1f;
            // Capture ignores enemies it already holds, and MarkFrozen returns early for live
            // marks, so rescans are cheap per enemy.
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                if (enemy && !enemy.isEnemyDead) { Capture(enemy.gameObject, enemy.agent); GearEffects.MarkFrozen(enemy.gameObject); }
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if (projectile && Projectile(projectile.GetType())) Capture(projectile.gameObject, null);
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            // Desk monster animators are only paused, not captured. They get an outline only while
            // the desk is attacking.
            if (desk) foreach (var animation in desk.monsterAnimations)
                if (animation != null && animation.monsterAnimator)
                {
                    Pause(animation.monsterAnimator);
                    if (desk.attacking) GearEffects.MarkFrozen(animation.monsterAnimator.gameObject);
                }
        }
        /// <summary>
        /// The original speed is recorded only the first time, so later calls cannot overwrite it
        /// with 0.
        /// </summary>
        private static void Pause(Animator animator) { if (animators.ContainsKey(animator)) return; animators.Add(animator, animator.speed); animator.speed = 0; }
        private static void Capture(GameObject root, UnityEngine.AI.NavMeshAgent agent)
        {
            if (actors.ContainsKey(root)) return;
            // Only behaviours that are currently enabled are recorded, so Restore never turns on
            // one that was already off. NetworkBehaviours other than EnemyAI, and scan nodes, are
            // left running.
            var behaviours = root.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(b => b && b.enabled && (b is EnemyAI || (!(b is NetworkBehaviour) && !(b is ScanNodeProperties)))).Cast<Behaviour>().ToArray();
            var colliders = root.GetComponentsInChildren<Collider>(true).Where(c => c && c.enabled).ToArray();
            var bodies = root.GetComponentsInChildren<Rigidbody>(true);
            var actor = new Actor { Behaviours = behaviours, Colliders = colliders, Bodies = bodies, Agent = agent,
                Enemy = root.GetComponent<EnemyAI>(), Velocities = bodies.Select(b => b.velocity).ToArray(),
                Spins = bodies.Select(b => b.angularVelocity).ToArray(), Kinematic = bodies.Select(b => b.isKinematic).ToArray(),
                Position = root.transform.position, Rotation = root.transform.rotation };
            // isStopped is only touched on an enabled agent that is on the NavMesh, and its
            // earlier value is kept in Stopped.
            if (agent && agent.enabled && agent.isOnNavMesh) { actor.Stopped = agent.isStopped; agent.isStopped = true; }
            actors.Add(root, actor);
            foreach (var b in behaviours) b.enabled = false;
            foreach (var c in colliders) c.enabled = false;
            // Velocities and kinematic flags were saved above, before the bodies are made
            // kinematic here.
            foreach (var b in bodies) b.isKinematic = true;
            foreach (var animator in root.GetComponentsInChildren<Animator>(true)) Pause(animator);
            // Only sources that are playing are paused and recorded.
            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
                if (source && source.isPlaying) { audio.Add(source); source.Pause(); }
        }

        internal static void Restore()
        {
            // Marks are cleared even when nothing was captured.
            GearEffects.ClearFrozen();
            if (actors.Count + animators.Count + audio.Count == 0) return;
            foreach (var item in actors)
            {
                if (!item.Key) continue;
                var k = item.Value;
                // Enemies that died while frozen keep their behaviours and colliders off and their
                // agent stopped, but their bodies are restored.
                bool dead = k.Enemy && k.Enemy.isEnemyDead;
                if (!dead) { foreach (var b in k.Behaviours) if (b) b.enabled = true; foreach (var c in k.Colliders) if (c) c.enabled = true; }
                // Saved velocities are only put back on bodies that were not kinematic before the
                // freeze.
                for (int i = 0; i < k.Bodies.Length; i++) if (k.Bodies[i]) { k.Bodies[i].isKinematic = k.Kinematic[i]; if (!k.Kinematic[i]) { k.Bodies[i].velocity = k.Velocities[i]; k.Bodies[i].angularVelocity = k.Spins[i]; } }
                if (!dead && k.Agent && k.Agent.enabled && k.Agent.isOnNavMesh) k.Agent.isStopped = k.Stopped;
            }
            foreach (var item in animators) if (item.Key) item.Key.speed = item.Value;
            foreach (var source in audio) if (source) source.UnPause();
            actors.Clear(); animators.Clear(); audio.Clear(); nextScan = 0;
        }

        /// <summary>
        /// Snaps each captured object back to its pose at capture time. Dead enemies are skipped,
        /// and non-enemy actors such as projectiles are always pinned.
        /// </summary>
        internal static void Pin()
        {
            foreach (var item in actors)
                if (item.Key && (!item.Value.Enemy || !item.Value.Enemy.isEnemyDead))
                    item.Key.transform.SetPositionAndRotation(item.Value.Position, item.Value.Rotation);
        }

        /// <summary>
        /// Walks the current call stack. A nested type is mapped to its declaring type, one level
        /// only, so code nested inside enemy classes also counts.
        /// </summary>
        private static bool EnemyStack()
        {
            foreach (var frame in new StackTrace(false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                var declaring = frame.GetMethod()?.DeclaringType;
                if (declaring != null && declaring.IsNested) declaring = declaring.DeclaringType;
                if (declaring != null && (typeof(EnemyAI).IsAssignableFrom(declaring) || declaring == typeof(DepositItemsDesk) || Projectile(declaring))) return true;
            }
            return false;
        }

        /// <summary>
        /// Velocities, Spins and Kinematic are parallel to Bodies and share its indices.
        /// </summary>
        private sealed class Actor
        {
            internal Behaviour[] Behaviours;
            internal Collider[] Colliders;
            internal Rigidbody[] Bodies;
            internal Vector3[] Velocities, Spins;
            internal bool[] Kinematic;
            internal UnityEngine.AI.NavMeshAgent Agent;
            internal EnemyAI Enemy;
            internal bool Stopped;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Stands in for a creature coroutine. While Active it yields null every frame. It counts
        /// down WaitForSeconds and WaitForSecondsRealtime itself, so frozen time does not use up a
        /// wait. For example, a 2 s wait frozen after 0.5 s still has 1.5 s left when the freeze
        /// ends.
        /// </summary>
        private sealed class PausedRoutine : IEnumerator, IDisposable
        {
            private readonly IEnumerator source;
            private bool waiting, realtime;
            private float remaining;
            public object Current { get; private set; }
            internal PausedRoutine(IEnumerator source) { this.source = source; }
            public bool MoveNext()
            {
                if (Active) { Current = null; return true; }
                if (waiting)
                {
                    // Scaled waits use deltaTime and realtime waits use unscaledDeltaTime.
                    remaining -= realtime ? Time.unscaledDeltaTime : Time.deltaTime;
                    if (remaining > 0) { Current = null; return true; }
                    waiting = false;
                }
                if (!source.MoveNext()) return false;
                var yielded = source.Current;
                if (yielded is WaitForSeconds wait) { remaining = waitSeconds == null ? 0 : (float)waitSeconds.GetValue(wait); realtime = false; waiting = true; Current = null; }
                else if (yielded is WaitForSecondsRealtime real) { remaining = real.waitTime; realtime = true; waiting = true; Current = null; }
                else Current = yielded is IEnumerator nested ? new PausedRoutine(nested) : yielded;
                return true;
            }
            public void Reset() => source.Reset();
            public void Dispose() { (source as IDisposable)?.Dispose(); }
        }

        [HarmonyPatch(typeof(MonoBehaviour), "StartCoroutine", new[] { typeof(IEnumerator) })]
        private static class CoroutinePatch
        {
            private static void Prefix(MonoBehaviour __instance, ref IEnumerator __0)
            {
                // Skips routines that are null, already wrapped, or not a creature's.
                if (__0 == null || __0 is PausedRoutine || !CreatureRoutine(__instance, __0)) return;
                var original = __0; var wrapped = new PausedRoutine(original);
                // Remove comes first because Add throws if the key is already present.
                routines.Remove(original); routines.Add(original, wrapped); __0 = wrapped;
            }
        }

        [HarmonyPatch(typeof(MonoBehaviour), "StopCoroutine", new[] { typeof(IEnumerator) })]
        private static class StopCoroutinePatch
        {
            private static void Prefix(ref IEnumerator __0)
            {
                // Swaps in the wrapper, since that is the coroutine Unity is actually running.
                if (__0 != null && routines.TryGetValue(__0, out PausedRoutine wrapped)) __0 = wrapped;
            }
        }

        [HarmonyPatch(typeof(EnemyAI), "Start")]
        private static class EnemyStartPatch
        {
            private static void Postfix(EnemyAI __instance)
            {
                // Patches DoAIInterval once per resolved method. An enemy that starts during a
                // freeze is captured at once.
                var interval = AccessTools.Method(__instance.GetType(), "DoAIInterval");
                if (interval != null && patcher != null && registered.Add(interval))
                    patcher.Patch(interval, prefix: new HarmonyMethod(typeof(FreezeController), nameof(Skip)));
                if (Active && !__instance.isEnemyDead) Capture(__instance.gameObject, __instance.agent);
            }
        }

        [HarmonyPatch]
        private static class CompanyAttackPatch
        {
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var name in new[] { "Attack", "AttackPlayersServerRpc", "AttackPlayersClientRpc",
                    "CollisionDetect", "CheckAnimationGrabPlayerServerRpc", "ConfirmAnimationGrabPlayerClientRpc",
                    "SetPatienceServerRpc" })
                    yield return AccessTools.Method(typeof(DepositItemsDesk), name);
            }
            private static bool Prefix() { return !Active; }
        }

        [HarmonyPatch]
        private static class EnemyShotgunPatch
        {
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var name in new[] { "ShootGun", "ShootGunAndSync", "ShootGunServerRpc", "ShootGunClientRpc" })
                    yield return AccessTools.Method(typeof(ShotgunItem), name);
            }
            /// <summary>
            /// Blocks a shot only while frozen and only when the gun's heldByEnemy is a live enemy;
            /// with no holder, or a destroyed one, the shot goes ahead.
            /// </summary>
            private static bool Prefix(ShotgunItem __instance)
            {
                if (!Active) return true;
                var heldBy = shotgunEnemy?.GetValue(__instance) as EnemyAI;
                return heldBy == null || !heldBy;
            }
        }

        /// <summary>
        /// Stops the day clock from advancing while frozen.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), "MoveGlobalTime")]
        private static class DayPatch { private static bool Prefix() { return !Active; } }

        /// <summary>
        /// Damage is blocked only when enemy, desk or projectile code is on the call stack; other
        /// damage still applies.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        private static class DamagePatch { private static bool Prefix() { return !Active || !EnemyStack(); } }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        private static class KillPatch { private static bool Prefix() { return !Active || !EnemyStack(); } }

        [HarmonyPatch(typeof(DepositItemsDesk), "Update")]
        private static class CompanyTimerPatch
        {
            /// <summary>
            /// While attacking, killAnimationTimer is held at 1 or more during Update, then the
            /// saved value is put back. For example, 0.3 becomes 1 for Update and is reset to 0.3,
            /// so any change Update made to it that frame is lost.
            /// </summary>
            private static void Prefix(DepositItemsDesk __instance, out float __state)
            {
                __state = __instance.killAnimationTimer;
                if (Active && __instance.attacking) __instance.killAnimationTimer = Mathf.Max(1, __state);
            }
            private static void Postfix(DepositItemsDesk __instance, float __state)
            { if (Active) __instance.killAnimationTimer = __state; }
        }
    }
}
