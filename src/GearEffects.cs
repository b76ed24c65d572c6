/*
 * Draws camera-facing line-art effects from procedurally built meshes and keeps them in two static
 * collections: hourglass rings keyed by each marked creature's GameObject, and short-lived pulses.
 * MarkFrozen, CorePulse and EquipmentPulse only create meshes and register them. Tick must run
 * every frame to move the rings, rewrite every quad's vertices from the camera axes and the
 * elapsed time, and dispose entries whose target, view or lifetime has ended. Geometry is written
 * as numbered quads through Ribbons and Hourglass, then uploaded once per frame by Flush.
 * ClearFrozen and Clear tear everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nagrodomad;

static class GearEffects
{
    sealed class Mark { internal Ribbons View; internal Vector3 Offset; internal float Radius, Height, Phase; }
    sealed class Pulse { internal Ribbons View; internal float Started, Duration; internal int Kind; }

    static readonly Dictionary<GameObject, Mark> marks = new();
    static readonly List<Pulse> pulses = new();
    static readonly List<GameObject> expiredMarks = new();
    static AudioClip snap;
    /// <summary>
    /// Hourglasses drawn around each frozen creature, and the quads Hourglass writes for each one.
    /// </summary>
    const int HourglassCount = 24, HourglassParts = 13;

    internal static int FrozenCount => marks.Count;

    /// <summary>
    /// Holds one mesh of a fixed number of quads, four vertices each, that callers fill by index.
    /// Quads that are never written stay collapsed at the local origin and draw nothing.
    /// </summary>
    internal sealed class Ribbons : IDisposable
    {
        internal readonly GameObject Root;
        readonly Mesh mesh;
        readonly Vector3[] vertices;
        /// <summary>
        /// Lists each quad's two triangles in both windings, so a strip is visible from either side
        /// without a two-sided shader.
        /// </summary>
        static readonly int[] QuadIndices = { 0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0 };
        /// <summary>
        /// Relies on Unity's overloaded bool conversion, so this turns false once Root has been
        /// destroyed, including from outside this class.
        /// </summary>
        internal bool Alive => Root;

        internal Ribbons(string name, int count, Material material = null)
        {
            // Layer 2 is Unity's built-in Ignore Raycast layer, which keeps the effect out of
            // default raycasts.
            Root = new GameObject(name) { layer = 2 };
            vertices = new Vector3[count * 4];
            var triangles = new int[count * 12];
            for (var i = 0; i < count; i++)
            {
                var vertex = i * 4; var index = i * 12;
                for (var j = 0; j < QuadIndices.Length; j++) triangles[index + j] = vertex + QuadIndices[j];
            }
            mesh = new Mesh { name = name, vertices = vertices, triangles = triangles };
            mesh.MarkDynamic();
            Root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material ? material : PrizeSymbols.Ink("Time lock cyan", new Color(0.32f, 0.85f, 1f));
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Writes a billboard strip of total width 2×width along from→to. The side vector is
        /// perpendicular to both the segment and the view direction. If the segment runs along the
        /// view direction, that cross product vanishes, so an axis not parallel to facing is used
        /// instead.
        /// </summary>
        internal void Line(int index, Vector3 from, Vector3 to, float width, Vector3 facing)
        {
            var side = Vector3.Cross(to - from, facing);
            if (side.sqrMagnitude < 1e-12f) side = Vector3.Cross(Mathf.Abs(facing.y) > .9f ? Vector3.forward : Vector3.up, facing);
            side = side.normalized * width;
            var vertex = index * 4;
            vertices[vertex] = from - side; vertices[vertex + 1] = from + side;
            vertices[vertex + 2] = to + side; vertices[vertex + 3] = to - side;
        }
        /// <summary>
        /// Stores the third corner twice so the quad's second triangle is degenerate and only a, b,
        /// c shows.
        /// </summary>
        internal void Triangle(int index, Vector3 a, Vector3 b, Vector3 c)
        {
            var vertex = index * 4; vertices[vertex] = a; vertices[vertex + 1] = b;
            vertices[vertex + 2] = vertices[vertex + 3] = c;
        }
        internal void Quad(int index, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var vertex = index * 4; vertices[vertex] = a; vertices[vertex + 1] = b;
            vertices[vertex + 2] = c; vertices[vertex + 3] = d;
        }
        /// <summary>
        /// Must follow every batch of Line, Triangle and Quad calls. Those calls only edit the
        /// array, and bounds are recalculated so culling matches the moved vertices.
        /// </summary>
        internal void Flush()
        {
            mesh.vertices = vertices; mesh.RecalculateBounds();
        }
        public void Dispose()
        {
            if (Root) UnityEngine.Object.Destroy(Root);
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }
    }

    internal static void MarkFrozen(GameObject target)
    {
        // A live mark makes repeated calls no-ops. A dead one, whose view was destroyed elsewhere,
        // is disposed and replaced.
        if (!target) return;
        if (marks.TryGetValue(target, out var current))
        {
            if (current.View.Alive) return;
            current.View.Dispose(); marks.Remove(target);
        }
        // Line and particle renderers are left out of the size estimate, as are hidden ones. With
        // none left, a 1×2×1 box one unit above the pivot stands in.
        var renderers = target.GetComponentsInChildren<Renderer>().Where(r => r && r.enabled && r.gameObject.activeInHierarchy && r is not LineRenderer and not ParticleSystemRenderer).ToArray();
        var bounds = new Bounds(target.transform.position + Vector3.up, new Vector3(1, 2, 1));
        if (renderers.Length > 0) { bounds = renderers[0].bounds; foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds); }
        var owned = target.GetComponentInParent<NetworkObject>();
        // Offset is stored in the target's local space, so Tick can follow the creature as it
        // moves. Radius comes from the wider horizontal extent plus 0.2, for example extents 0.5
        // and 0.3 give 0.7. Phase for network id 1000 is 1000 % 997 × 0.17 = 0.51.
        marks.Add(target, new Mark {
            View = new Ribbons("Time-locked creature hourglasses", HourglassCount * HourglassParts, PrizeSymbols.Ink("Time lock hourglasses", new Color(.76f, .93f, 1f))),
            Offset = target.transform.InverseTransformPoint(bounds.center),
            Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + .2f, .45f, 8f),
            Height = Mathf.Clamp(bounds.size.y, .8f, 25f),
            Phase = owned ? owned.NetworkObjectId % 997 * .17f : 0
        });
    }

    internal static void CorePulse(Vector3 point, float volume)
    {
        // 109 quads are the 3×32 ring segments at indices 0–95 plus one 13-part hourglass at index
        // 96.
        var pulse = new Pulse { View = new Ribbons("Overtime Core activation", 109), Started = Time.unscaledTime, Duration = 1.35f };
        pulse.View.Root.transform.position = point; pulses.Add(pulse);
        // Builds the clip lazily once and reuses it. It is one second of mono audio at 22050 Hz.
        if (!snap)
        {
            const int rate = 22050;
            var data = new float[rate];
            for (var i = 0; i < data.Length; i++)
            {
                var t = i / (double)rate;
                // The first term's instantaneous frequency is 460 − 330t Hz, falling to 130 Hz at
                // the end, under a 75 Hz tone. It ramps up over the first 1/150 s and decays by
                // e^(−5t).
                data[i] = (float)((Math.Sin(Math.PI * 2 * (460 * t - 165 * t * t)) * .48 + Math.Sin(Math.PI * 150 * t) * .25) * Math.Min(1, t * 150) * Math.Exp(-t * 5));
            }
            snap = AudioClip.Create("Overtime Core time snap", data.Length, 1, rate, false);
            snap.SetData(data, 0);
        }
        // The source lives on the pulse object and is destroyed with it after 1.35 s, which
        // outlasts the one-second clip.
        var source = pulse.View.Root.AddComponent<AudioSource>(); source.spatialBlend = 1; source.minDistance = 4; source.maxDistance = 30; source.rolloffMode = AudioRolloffMode.Linear; source.volume = volume; source.PlayOneShot(snap);
    }

    internal static void EquipmentPulse(Vector3 point, bool medical)
    {
        // The cap counts core pulses too, though CorePulse itself ignores it.
        if (pulses.Count >= 24) return;
        // Medical uses 82 quads, 64 ring + 16 sparks + 2 cross strokes. Cargo uses 64, 44 ring +
        // 20 sparks, matching the index ranges in Tick.
        var pulse = new Pulse {
            Kind = medical ? 1 : 2, Started = Time.unscaledTime, Duration = medical ? 1.6f : .65f,
            View = new Ribbons(medical ? "Last Shift revival discharge" : "Gravity Vault compression", medical ? 82 : 64,
                PrizeSymbols.Ink(medical ? "Revival field ink" : "Cargo field ink", medical ? new Color(.63f, .95f, .71f) : new Color(.28f, .74f, .82f)))
        };
        pulse.View.Root.transform.position = point; pulses.Add(pulse);
    }

    internal static void Tick()
    {
        if (marks.Count == 0 && pulses.Count == 0) return;
        var now = Time.unscaledTime; var serverTime = NagroPlugin.Instance ? NagroPlugin.Instance.Now : now;
        var camera = NagroPlugin.ViewCamera;
        var right = camera ? camera.transform.right : Vector3.right;
        var up = camera ? camera.transform.up : Vector3.up;
        var facing = camera ? camera.transform.forward : Vector3.forward;
        // Gives world size per unit of depth: tan of half the vertical field of view, or the
        // orthographic half-height.
        var sizePerDepth = camera ? camera.orthographic ? camera.orthographicSize : Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) : 1;

        // 24 hourglasses move on three inclined rings of eight. Their phases are spread by creature network id, so every
        // viewer agrees without synchronising hidden animation state over the network.
        foreach (var pair in marks)
        {
            var mark = pair.Value;
            // Removal is deferred to expiredMarks because the dictionary cannot change while it is
            // enumerated.
            if (!pair.Key || !mark.View.Alive) { mark.View.Dispose(); expiredMarks.Add(pair.Key); continue; }
            mark.View.Root.transform.position = pair.Key.transform.TransformPoint(mark.Offset);
            for (var i = 0; i < HourglassCount; i++)
            {
                var phase = serverTime + mark.Phase;
                // Each hourglass cycles 0→1, staggered by index. The same value later drives its
                // sand level.
                var raw = Mathf.Repeat((float)(phase * .065 % 1) + i * .618034f, 1);
                // Fades in and out at the cycle ends. It reaches full size when raw is between 1/9
                // and 8/9, and raw 0.05 gives smoothstep(0.45) ≈ 0.43.
                var position = Mathf.SmoothStep(0, 1, Mathf.Min(raw, 1 - raw) * 9);
                // Rings 0, 1 and 2 turn at 0.48, 0.61 and 0.74 rad per unit of phase, with the
                // middle one reversed. The eight members of each ring are spaced π/4 apart.
                var ring = i / 8; var ringPhase = (float)((phase * (.48 + ring * .13) * (ring == 1 ? -1 : 1) + (i % 8) * Math.PI * .25 + ring * .37) % (Math.PI * 2));
                var radius = mark.Radius * (1.05f + .06f * (float)Math.Sin(phase * .7 + i * 1.9));
                // The base heights of the three rings are −0.25, 0.1 and 0.45 of Height, each with
                // a small per-index wobble.
                var center = new Vector3(Mathf.Cos(ringPhase) * radius, mark.Height * ((ring - 1) * .35f + .1f + .05f * (float)Math.Sin(phase * .9 + i * 1.7)), Mathf.Sin(ringPhase) * radius);
                var scale = Mathf.Clamp(mark.Height * .052f, .09f, .22f) * (.9f + (i % 4) * .05f);
                // Caps on-screen size to about 6.5% of the half view height at that depth. Points
                // behind the camera get depth 0 and collapse.
                if (camera) { var depth = camera.orthographic ? 1 : Vector3.Dot(mark.View.Root.transform.position + center - camera.transform.position, facing); scale = Mathf.Min(scale, Mathf.Max(0, depth) * sizePerDepth * .065f); }
                scale *= position;
                var inclination = (float)Math.Sin(phase * .9 + i * 1.7) * .19f;
                var halfRight = (right * Mathf.Cos(inclination) + up * Mathf.Sin(inclination)) * scale;
                var halfUp = (up * Mathf.Cos(inclination) - right * Mathf.Sin(inclination)) * scale;
                // Each hourglass owns quads i×13 through i×13+12.
                Hourglass(mark.View, i * HourglassParts, center, halfRight, halfUp, facing, scale * .043f, raw);
            }
            mark.View.Flush();
        }
        foreach (var key in expiredMarks) marks.Remove(key); expiredMarks.Clear();

        // Pulse geometry is derived from its normalised age, avoiding per-resolution textures or Unity primitives.
        for (var i = pulses.Count - 1; i >= 0; i--)
        {
            var pulse = pulses[i]; var age = now - pulse.Started;
            if (!pulse.View.Alive || age >= pulse.Duration) { pulse.View.Dispose(); pulses.RemoveAt(i); continue; }
            // Fade is 0 at start and end and peaks at progress 0.25, where √0.25 = 0.5 and
            // sin(π/2) = 1.
            var progress = age / pulse.Duration; var fade = Mathf.Sin(Mathf.PI * Mathf.Sqrt(progress));
            if (pulse.Kind == 0)
            {
                for (var ring = 0; ring < 3; ring++)
                    for (var point = 0; point < 32; point++)
                    {
                        // Each segment spans 0.15 rad of a 0.196 rad step, leaving gaps. Outer
                        // radii reach 3.92, 3.12 and 2.32 at the end.
                        var angle = point * Mathf.PI / 16 + ring * .35f; var radius = .12f + Mathf.Pow(progress, .7f) * (3.8f - ring * .8f);
                        // The root is never rotated, so offsets along the camera's right and up
                        // axes stay facing the viewer.
                        pulse.View.Line(ring * 32 + point, (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius,
                            (right * Mathf.Cos(angle + .15f) + up * Mathf.Sin(angle + .15f)) * radius, fade * (.012f - ring * .003f), facing);
                    }
                var scale = (.19f + progress * .12f) * fade;
                Hourglass(pulse.View, 96, Vector3.zero, right * scale, up * scale, facing, scale * .04f, progress);
            }
            else
            {
                // The revival ring grows from 0.2 to 0.95, and the cargo ring shrinks from 0.465
                // to 0.025.
                var count = pulse.Kind == 1 ? 64 : 44; var radius = pulse.Kind == 1 ? .2f + progress * .75f : .44f * (1 - progress) + .025f;
                for (var point = 0; point < count; point++)
                {
                    // Each arc covers 90% of its 2π/count slot, and the whole ring turns at 0.8
                    // rad/s.
                    var angle = point * Mathf.PI * 2 / count + age * .8f; var next = angle + Mathf.PI * 1.8f / count;
                    var a = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                    var b = (right * Mathf.Cos(next) + up * Mathf.Sin(next)) * radius;
                    pulse.View.Line(point, a, b, fade * .008f, facing);
                }
                // Sparks fill the quads after the ring and sit at 1, 1.15 or 1.3 times the ring
                // radius.
                for (var spark = count; spark < (pulse.Kind == 1 ? 80 : 64); spark++)
                {
                    var angle = spark * 2.39996f + age * .7f; var direction = right * Mathf.Cos(angle) + up * Mathf.Sin(angle); var origin = direction * (radius * (1 + (spark % 3) * .15f));
                    pulse.View.Line(spark, origin, origin + direction * fade * .09f, fade * .004f, facing);
                }
                if (pulse.Kind == 1) { var slash = fade * .15f; pulse.View.Line(80, -right * slash, right * slash, slash * .16f, facing); pulse.View.Line(81, -up * slash, up * slash, slash * .16f, facing); }
            }
            pulse.View.Flush();
        }
    }

    /// <summary>
    /// right and up are half-extents of the glass. Quads first+0 and first+1 are the caps,
    /// first+2–5 and first+6–9 the left and right profiles, first+10 the falling stream, and
    /// first+11 and first+12 the upper and lower sand.
    /// </summary>
    static void Hourglass(Ribbons view, int first, Vector3 center, Vector3 right, Vector3 up, Vector3 facing, float width, float phase)
    {
        view.Line(first, center - right * .76f + up, center + right * .76f + up, width * 1.25f, facing);
        view.Line(first + 1, center - right * .76f - up, center + right * .76f - up, width * 1.25f, facing);
        for (var side = -1; side <= 1; side += 2)
        {
            var head = first + (side < 0 ? 2 : 6);
            var top = center + right * (side * .59f) + up * .78f; var ear = center + right * (side * .55f) + up * .51f;
            var pinch = center + right * (side * .09f); var foot = center + right * (side * .55f) - up * .51f;
            var bottom = center + right * (side * .59f) - up * .78f;
            view.Line(head, top, ear, width, facing); view.Line(head + 1, ear, pinch, width, facing);
            view.Line(head + 2, pinch, foot, width, facing); view.Line(head + 3, foot, bottom, width, facing);
        }
        // At phase 0 the upper sand reaches 0.6 of the half-height. It shrinks to 0.18 at phase 1
        // while the lower pile's apex climbs from −0.66 to −0.19.
        var fraction = .18f + (1 - phase) * .42f;
        view.Line(first + 10, center - up * .07f, center - up * (.58f - phase * .38f), width * .55f, facing);
        view.Triangle(first + 11, center - right * (fraction * .62f) + up * fraction, center + right * (fraction * .62f) + up * fraction, center + up * .08f);
        view.Triangle(first + 12, center - right * .45f - up * .7f, center + right * .45f - up * .7f, center - up * (.66f - phase * .47f));
    }

    /// <summary>
    /// Drops only the creature marks and leaves running pulses alone.
    /// </summary>
    internal static void ClearFrozen()
    {
        foreach (var mark in marks.Values) mark.View.Dispose();
        marks.Clear();
    }

    internal static void Clear()
    {
        ClearFrozen();
        foreach (var pulse in pulses) pulse.View.Dispose();
        pulses.Clear();
    }
}
