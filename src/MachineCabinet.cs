/*
 * Builds a prize-wheel cabinet out of primitive parts under a given root. It then merges renderers
 * that share a material into combined meshes, while the drum, hatch, lever, coin, sensor and
 * pointer stay as separate transforms that can move. Winner maps a draw result to one of the wheel
 * fields. State is called with the machine's current status to swap multiplier labels, recolour
 * the marquee, status lamp and field rims, and keep the pictograms upright while the drum turns.
 * UniqueGlow can override the marquee, but only until the next State call, because State rewrites
 * the marquee material each time. Dispose destroys the meshes that Batch created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Nagrodomad;

/// <summary>
/// Implements IDisposable because Batch allocates Mesh objects at runtime, and these live until
/// Dispose releases them.
/// </summary>
internal sealed class MachineCabinet : IDisposable
{
    internal const float Center = -0.475f;
    internal const float Height = 2.9f;
    internal const float Width = 2.05f;
    internal const float WheelX = -0.63f;
    internal const float WheelY = 1.55f;
    internal static readonly Vector3 LeverPivot = new Vector3(0.63f, 1.41f, 0.58f);
    internal static readonly Vector3 LeverRod = new Vector3(.1f, .46f, .2f);
    /// <summary>
    /// Prize value of each wheel field, 45 degrees apart: positive values are cash multipliers, 0
    /// is the mystery item and -1 is the unique prize. Field 0 starts at the top, under the
    /// selection arrow.
    /// </summary>
    internal static readonly int[] Fields = { 1, 0, 2, 1, -1, 4, 1, 2 };
    internal readonly Transform Drum;
    internal readonly Transform Hatch;
    internal readonly Transform Lever;
    internal readonly Transform Coin;
    internal readonly Transform Pointer;
    internal readonly Transform Sensor;
    internal readonly TextMesh Screen;
    /// <summary>
    /// Builds an unlit-looking lamp material: the base finish gets 0 as its third argument, and the
    /// emissive colour is set to colour times intensity only when the shader exposes
    /// _EmissiveColor.
    /// </summary>
    static Material Glow(string name, Color color, float intensity = 2.5f)
    {
        var m = Models.Finish(name, color, 0);
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", color * intensity);
        return m;
    }

    readonly MeshRenderer statusLamp, marquee;
    readonly Transform[] symbols = new Transform[Fields.Length];
    readonly GameObject[] normalMultipliers = new GameObject[Fields.Length], superMultipliers = new GameObject[Fields.Length];
    readonly MeshRenderer[] rims = new MeshRenderer[Fields.Length];
    readonly List<Mesh> combinedMeshes = new();
    readonly Material trim, light, goldLight, idleLamp, approvalLamp;
    /// <summary>
    /// Tracks which label set is currently shown. It starts false to match the constructor, which
    /// leaves every doubled label inactive.
    /// </summary>
    bool superLabels;

    /// <summary>
    /// Maps each prize value to the field indices that carry it, in ascending order: 1 to [0,3,6],
    /// 0 to [1], 2 to [2,7], -1 to [4], 4 to [5].
    /// </summary>
    static readonly Dictionary<int, int[]> PositionsByPrize = Enumerable.Range(0, Fields.Length)
        .GroupBy(index => Fields[index])
        .ToDictionary(group => group.Key, group => group.ToArray());
    /// <summary>
    /// Shared across all cabinets and built on first use by Polygon; Dispose never destroys these.
    /// </summary>
    static Mesh star, triangle;

    internal MachineCabinet(Transform root)
    {
        var enamel = Models.Finish("Machine enamel", new(.30f, .33f, .29f), .35f);
        var ivory = Models.Finish("Machine ivory", new(.71f, .68f, .54f), .35f);
        var steel = Models.Finish("Machine steel", new(.14f, .16f, .15f), .75f);
        var darkRecess = Models.Finish("Machine recess", new(.018f, .023f, .021f), .1f);
        var red = Models.Finish("Machine red grip", new(.44f, .075f, .035f), .35f);
        trim = Models.Finish("Machine bronze", new(.52f, .38f, .19f), .65f);
        light = Glow("Machine ready light", new(.45f, .8f, .59f), .8f);
        goldLight = Glow("Machine result light", new(1, .64f, .12f), 1.2f);
        idleLamp = Models.Finish("Machine inactive lamp", new(.08f, .13f, .10f), .35f);
        approvalLamp = Glow("Restricted equipment lamp", new(1f, .65f, .16f), 3.5f);
        var ivoryInk = PrizeSymbols.Ink("Pictogram ivory", new(.93f, .92f, .77f));
        var charcoal = PrizeSymbols.Ink("Pictogram charcoal", new(.025f, .031f, .025f));
        var cashA = PrizeSymbols.Ink("Cash sector", new(.075f, .17f, .12f));
        var cashB = PrizeSymbols.Ink("Cash sector alternate", new(.1f, .21f, .15f));
        var mystery = PrizeSymbols.Ink("Mystery sector", new(.19f, .17f, .13f));
        var gold = PrizeSymbols.Ink("Unique gold sector", new(.88f, .57f, .12f));
        Box(root, "Foundation", new(Center, .1f, -.02f), new(Width, .2f, .96f), steel);
        Box(root, "Cabinet body", new(Center, 1.45f, -.06f), new(Width, 2.66f, .84f), enamel);
        Box(root, "Canopy", new(Center, 2.81f, -.02f), new(Width, .18f, .96f), steel);
        Box(root, "Front inset", new(Center, 1.68f, .385f), new(1.93f, 2.17f, .09f), darkRecess);
        foreach (var side in new[] { .49f, -1.44f })
        {
            Box(root, "Folded upright", new(side, 1.43f, .43f), new(.085f, 2.63f, .1f), ivory);
            for (int i = 0; i < 4; i++) Disc(root, "Fastener", new(side, .3f + i * .78f, .492f), .025f, .014f, steel);
        }
        // Marquee and status display.
        Box(root, "Marquee frame", new(Center, 2.655f, .46f), new(1.84f, .29f, .1f), trim);
        Box(root, "Marquee glass", new(Center, 2.655f, .516f), new(1.75f, .215f, .025f), darkRecess);
        Models.Text(root, "Brand", "PRIZE-O-MATIC", new(Center, 2.66f, .535f), .043f, new(1, .91f, .66f));
        marquee = Box(root, "Marquee lamp", new(Center, 2.855f, .48f), new(1.72f, .025f, .02f), light);
        Box(root, "Display bezel", new(WheelX, 2.385f, .48f), new(1.48f, .18f, .055f), steel);
        Box(root, "Display glass", new(WheelX, 2.385f, .514f), new(1.39f, .125f, .025f), darkRecess);
        Screen = Models.Text(root, "Screen", "INSERT TOKEN", new(WheelX, 2.385f, .535f), .032f, new(.7f, .96f, .76f));

        // Prize wheel.
        Box(root, "Wheel well frame", new(WheelX, WheelY, .465f), new(1.49f, 1.50f, .085f), steel);
        Box(root, "Wheel well", new(WheelX, WheelY, .508f), new(1.43f, 1.44f, .018f), darkRecess);
        var wheelAnchor = new Vector3(WheelX, WheelY, .54f);
        Disc(root, "Recessed wheel bed", wheelAnchor, 1.31f, .012f, darkRecess);
        Drum = Pivot(root, "Prize wheel", wheelAnchor + Vector3.forward * .015f);
        Disc(Drum, "Wheel backing", Vector3.zero, 1.225f, .007f, steel);
        for (int index = 0; index < Fields.Length; index++)
        {
            float angle = index * 360f / Fields.Length;
            var radial = Pivot(Drum, "Prize field " + index, Vector3.forward * .008f);
            radial.localRotation = Quaternion.Euler(0, 0, -angle);
            // Face colour comes from the field value: gold for the unique prize, the mystery ink
            // for 0, and otherwise cashA or cashB alternating by even or odd index.
            PrizeSymbols.Sector(radial, "Prize face", .1f, .608f, Fields[index] < 0 ? gold : Fields[index] == 0 ? mystery : index % 2 == 0 ? cashA : cashB, 43f);
            // Rims are stored so that State can light one field individually, which is why the
            // drum batch later leaves them out.
            rims[index] = PrizeSymbols.Sector(radial, "Prize rim", .594f, .608f, trim, 43f);
            rims[index].transform.localPosition = Vector3.forward * .002f;
            var icon = Pivot(radial, "Prize pictogram", new(0, .42f, .009f));
            icon.localScale = Vector3.one * .85f;
            // Rotating by +angle cancels the radial's -angle, so every pictogram starts upright no
            // matter where its field sits.
            icon.localRotation = Quaternion.Euler(0, 0, angle);
            symbols[index] = icon;
            if (Fields[index] > 0)
            {
                Box(icon, "Banknote bundle", new(.08f, -.01f, 0), new(.154f, .088f, .004f), ivoryInk);
                Box(icon, "Banknote", new(.091f, .009f, .005f), new(.154f, .088f, .004f), ivoryInk);
                Box(icon, "Banknote ink", new(.091f, .009f, .008f), new(.128f, .063f, .003f), cashA);
                Disc(icon, "Banknote seal", new(.091f, .009f, .011f), .043f, .002f, ivoryInk);
                var normal = Pivot(icon, $"Multiplier x{Fields[index]}", new(-.091f, 0, .004f));
                PrizeSymbols.Multiplier(normal, Fields[index], ivoryInk);
                normalMultipliers[index] = normal.gameObject;
                var super = Pivot(icon, $"Multiplier x{Fields[index] * 2}", new(-.091f, 0, .004f));
                PrizeSymbols.Multiplier(super, Fields[index] * 2, ivoryInk);
                superMultipliers[index] = super.gameObject;
                // Each label set is combined on its own subtree, so the two sets can still be
                // toggled independently.
                Batch(normal, _ => true);
                Batch(super, _ => true);
                // Deactivated only after batching, because GetComponentsInChildren without
                // includeInactive skips inactive objects; hiding the set earlier would leave the
                // doubled labels uncombined.
                superMultipliers[index].SetActive(false);
            }
            else if (Fields[index] == 0)
            {
                Box(icon, "Mystery box", new(0, 0, .004f), new(.18f, .155f, .008f), ivoryInk);
                Box(icon, "Parcel lid", new(0, .064f, .011f), new(.197f, .02f, .006f), ivory);
                var q = Pivot(icon, "Mystery symbol", new(0, -.003f, .02f));
                q.localScale = Vector3.one * .8f;
                PrizeSymbols.Question(q, charcoal);
            }
            else Polygon(icon, "Unique star", ref star, 10, new(0, 0, .008f), .108f, .048f, charcoal);
            // Combines the remaining banknote parts while skipping the multiplier subtrees. For
            // mystery and star fields the fallback target is the icon itself, so every renderer
            // fails the test and nothing under those icons is combined.
            Batch(icon, r => !r.transform.IsChildOf(normalMultipliers[index] ? normalMultipliers[index].transform : icon) && !r.transform.IsChildOf(superMultipliers[index] ? superMultipliers[index].transform : icon));
        }
        PrizeSymbols.Sector(root, "Recess lip", .615f, .672f, trim, 360f).transform.localPosition = new(WheelX, WheelY, .595f);
        var hub = Pivot(root, "Wheel hub", wheelAnchor + Vector3.forward * .044f);
        Disc(hub, "Hub collar", Vector3.zero, .215f, .014f, trim);
        Disc(hub, "Hub cap", Vector3.forward * .012f, .166f, .025f, steel);
        // A 3-point fan points up by default, so the 180 degree turn makes the arrow point down at
        // the top field.
        var arrow = Polygon(root, "Selection arrow", ref triangle, 3, new(WheelX, 2.21f, .612f), .063f, .063f, goldLight);
        arrow.transform.localRotation = Quaternion.Euler(0, 0, 180);
        Pointer = arrow.transform;

        // Sensor and token slot.
        Box(root, "Sensor mount", new(.27f, 2.43f, .53f), new(.21f, .17f, .07f), steel);
        Sensor = Pivot(root, "Employee tracking sensor", new(.27f, 2.43f, .575f));
        Disc(Sensor, "Sensor barrel", Vector3.zero, .13f, .06f, darkRecess);
        Disc(Sensor, "Sensor glass", new(0, 0, .035f), .088f, .008f, light);
        Disc(Sensor, "Sensor pupil", new(0, 0, .041f), .041f, .004f, darkRecess);
        Box(root, "Token control panel", new(.267f, 1.79f, .475f), new(.24f, 1.02f, .075f), steel);
        Box(root, "Coin slot surround", new(.267f, 2.065f, .53f), new(.105f, .22f, .035f), trim);
        Box(root, "Coin aperture", new(.267f, 2.065f, .554f), new(.026f, .175f, .018f), darkRecess);
        statusLamp = Disc(root, "Ready lamp", new(.267f, 1.87f, .530f), .065f, .014f, idleLamp);
        Models.Text(root, "Token key", "[E]", new(.267f, 1.70f, .535f), .024f, new(.9f, .86f, .69f));
        Coin = Pivot(root, "Inserted coin", new(.267f, 2.065f, .76f));
        Models.Part(Coin, "Token", PrimitiveType.Cylinder, Vector3.zero, new(.12f, .009f, .12f), trim, Quaternion.Euler(90, 0, 90));
        Coin.gameObject.SetActive(false);

        // Lever.
        Lever = Pivot(root, "Lever", LeverPivot);
        Box(root, "Lever mounting bracket", new(.56f, 1.41f, .47f), new(.22f, .21f, .27f), steel);
        Models.Part(root, "Lever bearing", PrimitiveType.Cylinder, LeverPivot, new(.19f, .085f, .19f), trim, Quaternion.Euler(0, 0, 90));
        var rod = LeverRod;
        // The cylinder primitive is 2 units tall, so a Y scale of half the rod length spans the
        // full rod. Centred at rod*.5 and turned from up onto rod, the arm runs from the pivot to
        // the grip.
        Models.Part(Lever, "Lever arm", PrimitiveType.Cylinder, rod * .5f, new(.043f, rod.magnitude * .5f, .043f), steel, Quaternion.FromToRotation(Vector3.up, rod));
        Models.Part(Lever, "Lever grip", PrimitiveType.Sphere, rod, Vector3.one * .16f, red);

        // Output chute.
        Box(root, "Prize surround", new(Center, .44f, .46f), new(1.74f, .48f, .075f), trim);
        Box(root, "Prize well", new(Center, .43f, .505f), new(1.6f, .35f, .035f), darkRecess);
        Hatch = Pivot(root, "Prize hatch", new(Center, .265f, .54f));
        Box(Hatch, "Hatch plate", new(0, .165f, 0), new(1.56f, .32f, .035f), enamel);
        Models.Text(Hatch, "Hatch marking", "COLLECT", new(0, .165f, .026f), .03f, new(.83f, .81f, .65f));
        Box(root, "Reward shelf", new(Center, .24f, .67f), new(1.72f, .06f, .55f), steel);
        foreach (var side in new[] { -1.315f, .365f }) Box(root, "Tray side", new(side, .30f, .67f), new(.045f, .12f, .55f), trim);
        for (int index = 0; index < 6; index++) Box(root, "Side vent", new(-1.507f, .8f + index * .085f, -.04f), new(.018f, .025f, .48f), darkRecess);

        // The cabinet is built from many small primitives. Renderers that share
        // a material under one part are combined into a single mesh; text, the
        // marquee lamp and the status lamp remain separate.
        Batch(root, r => !r.transform.IsChildOf(Drum) && !r.transform.IsChildOf(Hatch) && !r.transform.IsChildOf(Lever) && !r.transform.IsChildOf(Coin) && !r.transform.IsChildOf(Sensor) && r.transform != Pointer);
        // Rims stay separate for per-field lighting, and pictograms stay separate because State
        // rotates each one every call. In practice this merges the field faces, while the lone
        // steel backing is skipped for having no partner.
        Batch(Drum, r => !rims.Contains(r) && !symbols.Any(s => r.transform.IsChildOf(s)));
        Batch(Hatch, _ => true);
        Batch(Lever, _ => true);
    }

    /// <summary>
    /// Example: a super token drawing multiplier 4 looks up value 2, giving fields [2,7], and Token
    /// 5 then picks index 5 % 2 = 1, which is field 7. Values with no field, such as 3, fall back
    /// to field 0.
    /// </summary>
    internal static int Winner(DrawRecord draw)
    {
        int prize = draw.Prize.Kind == PrizeKind.Unique ? -1 :
            draw.Prize.Kind == PrizeKind.CompanyItem ? 0 : draw.Prize.Multiplier / (draw.TokenKind == GearKind.SuperToken ? 2 : 1);
        return PositionsByPrize.TryGetValue(prize, out var positions) ? positions[draw.Token % positions.Length] : 0;
    }

    internal void State(bool super, bool ready, bool spinning, bool reveal, int winner, double now)
    {
        // Labels are only toggled when the mode actually changes, instead of calling SetActive on
        // every update.
        if (superLabels != super)
        {
            superLabels = super;
            for (int index = 0; index < Fields.Length; index++)
                if (normalMultipliers[index]) { normalMultipliers[index].SetActive(!super); superMultipliers[index].SetActive(super); }
        }
        marquee.sharedMaterial = super ? goldLight : light;
        // Status lamp priority: ready shows the green light, otherwise spinning shows gold,
        // otherwise the dark idle lamp.
        statusLamp.sharedMaterial = ready ? light : spinning ? goldLight : idleLamp;
        // While spinning, the lit rim steps through the fields 14 times per second: at now = 2.5,
        // (int)35 % 8 lights field 3. A value of -1 lights no rim.
        int shown = reveal ? winner : spinning ? (int)(now * 14) % Fields.Length : -1;
        for (int index = 0; index < rims.Length; index++)
        {
            rims[index].sharedMaterial = index == shown ? goldLight : trim;
            // Counter-rotate each pictogram against the drum so it stays upright.
            symbols[index].localRotation = Quaternion.Euler(0, 0, index * 360f / Fields.Length - Drum.localEulerAngles.z);
        }
    }

    internal void UniqueGlow(float age)
    {
        // Acts only between ages 6.8 and 10.8 while the presentation option is on; outside that
        // window the marquee keeps whatever State last set.
        if (!NagroLoader.UniquePresentation.Value || age < 6.8f || age > 10.8f) return;
        // The lamp goes dark for the first quarter second of the window, then switches to the
        // approval lamp.
        marquee.sharedMaterial = age < 7.05f ? idleLamp : approvalLamp;
    }

    void Batch(Transform parent, Func<MeshRenderer, bool> include)
    {
        // Renderers are grouped by shared material, and each group becomes one mesh. Text meshes
        // and both lamps are always excluded, because their materials or contents change.
        foreach (IGrouping<Material, MeshRenderer> group in parent.GetComponentsInChildren<MeshRenderer>()
            .Where(r => !r.GetComponent<TextMesh>() && r != marquee && r != statusLamp && include(r))
            .GroupBy(r => r.sharedMaterial).ToArray())
        {
            // A single renderer gains nothing from combining, so groups of fewer than two are left
            // untouched.
            if (group.Count() < 2) continue;
            Mesh mesh = new(); mesh.name = "Nagrodomad " + parent.name + " " + group.Key.name;
            mesh.CombineMeshes(group.Select(r => new CombineInstance
            {
                mesh = r.GetComponent<MeshFilter>().sharedMesh,
                transform = parent.worldToLocalMatrix * r.transform.localToWorldMatrix,
            }).ToArray(), true, true);
            // Recorded so that Dispose can free the mesh; Unity does not release meshes created at
            // runtime on its own.
            combinedMeshes.Add(mesh);
            var combined = Pivot(parent, mesh.name, Vector3.zero).gameObject;
            combined.AddComponent<MeshFilter>().sharedMesh = mesh;
            combined.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
            // Only the filter and renderer are removed, so the original GameObjects and their
            // transforms stay in the hierarchy.
            foreach (var old in group) { Object.DestroyImmediate(old.GetComponent<MeshFilter>()); Object.DestroyImmediate(old); }
        }
    }

    public void Dispose()
    {
        // The Unity null check skips meshes that were already destroyed elsewhere.
        foreach (var mesh in combinedMeshes) if (mesh) Object.Destroy(mesh);
        combinedMeshes.Clear();
    }

    static Transform Pivot(Transform parent, string name, Vector3 position)
    {
        var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = position; return t;
    }
    static MeshRenderer Box(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
    {
        return Models.Part(parent, name, PrimitiveType.Cube, position, scale, material);
    }
    static MeshRenderer Disc(Transform parent, string name, Vector3 position, float diameter, float depth, Material material)
    {
        // The cylinder primitive is 1 unit wide and 2 tall, so the X and Z scale equal the
        // diameter and half the depth on Y gives the real thickness. The 90 degree X turn faces
        // the disc along Z.
        return Models.Part(parent, name, PrimitiveType.Cylinder, position, new(diameter, depth * .5f, diameter), material, Quaternion.Euler(90, 0, 0));
    }
    static MeshRenderer Polygon(Transform parent, string name, ref Mesh mesh, int count, Vector3 position, float radius, float inner, Material material)
    {
        // The mesh is cached through the ref field, so only the first call's count and inner ratio
        // shape it. Later calls reuse that shape and differ only by the radius scale.
        if (!mesh)
        {
            // Vertex 0 is the centre, left at zero, and vertices 1 to count form a unit ring,
            // starting at the top because sin 0 is 0 and cos 0 is 1.
            var vertices = new Vector3[count + 1]; var triangles = new int[count * 3];
            for (int index = 0; index < count; index++)
            {
                float angle = index * Mathf.PI * 2 / count;
                // A 10-point ring pulls every odd vertex inward to form a star: with the values
                // used here, .048 / .108 is about 0.44 of the outer radius.
                float scale = count == 10 && index % 2 == 1 ? inner / radius : 1;
                vertices[index + 1] = new(Mathf.Sin(angle) * scale, Mathf.Cos(angle) * scale, 0);
                // Each triangle fans from the centre to the next and the current ring vertex, and
                // the modulo closes the ring back to vertex 1.
                triangles[index * 3] = 0; triangles[index * 3 + 1] = (index + 1) % count + 1; triangles[index * 3 + 2] = index + 1;
            }
            mesh = new() { name = name, vertices = vertices, triangles = triangles }; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }
        // The unit-radius mesh is sized by scaling the transform, which is what lets one cached
        // mesh serve every placement.
        var t = Pivot(parent, name, position); t.localScale = Vector3.one * radius;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = t.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return renderer;
    }
}
