/*
 * Builds the meshes, materials and labels for reward items, and caches them for the life of the
 * process. Finish, Part and Text are small factories that cache materials by name and primitive
 * meshes by type, and reuse one OS font. ReadObj turns an embedded OBJ resource into a token mesh
 * with several submeshes. BuildItem strips a prefab's old renderers and most of its colliders and
 * hangs a new child model under it. It then sets the collider, main renderer, resting pose,
 * vertical offset and scan-node text from the chosen size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nagrodomad;

internal static class Models
{
    /// <summary>
    /// Keyed only by name, so a later call with the same name gets the first material even when it
    /// passes a different color or metal value.
    /// </summary>
    static readonly Dictionary<string, Material> materials = new();
    static readonly Dictionary<PrimitiveType, Mesh> primitives = new();
    static readonly Dictionary<GearKind, Mesh> tokenMeshes = new();
    static Font font;

    /// <summary>
    /// Each property is set only when the chosen shader has it, so one call colors both HDRP
    /// (_BaseColor) and built-in (_Color) shaders. Smoothness stays at .35 whatever metal is.
    /// </summary>
    internal static Material Finish(string name, Color color, float metal = .35f)
    {
        if (materials.TryGetValue(name, out var material)) return material;
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        if (!shader) throw new InvalidOperationException("No supported material shader.");
        material = new Material(shader) { name = "Nagrodomad " + name };
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .35f);
        materials.Add(name, material);
        return material;
    }

    internal static byte[] Resource(string name)
    {
        using var stream = typeof(Models).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Missing embedded model asset: " + name);
        using var output = new MemoryStream(); stream.CopyTo(output); return output.ToArray();
    }

    internal static Texture2D Texture(string name)
    {
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        // image. Bytes that fail to decode throw an exception naming the resource.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        if (!ImageConversion.LoadImage(texture, Resource(name))) throw new InvalidDataException(name);
        return texture;
    }

    internal static MeshRenderer Part(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Material material, Quaternion? rotation = null)
    {
        // The first request for each primitive type builds a throwaway primitive only to keep its
        // shared mesh, so parts made here get a filter and a renderer but no collider.
        if (!primitives.TryGetValue(primitive, out var mesh))
        {
            var source = GameObject.CreatePrimitive(primitive);
            mesh = source.GetComponent<MeshFilter>().sharedMesh;
            primitives.Add(primitive, mesh);
            UnityEngine.Object.DestroyImmediate(source);
        }
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position; go.transform.localScale = scale; go.transform.localRotation = rotation ?? Quaternion.identity;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.On;
        return renderer;
    }

    internal static TextMesh Text(Transform parent, string name, string text, Vector3 position, float size, Color color)
    {
        if (!font) font = Font.CreateDynamicFontFromOSFont("Consolas", 48);
        var go = new GameObject(name); go.layer = parent.gameObject.layer; go.transform.SetParent(parent, false);
        go.transform.localPosition = position; go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        var label = go.AddComponent<TextMesh>(); label.font = font; label.fontSize = 48; label.characterSize = size; label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center; label.color = color; label.text = text;
        // TextMesh brings its own MeshRenderer, which needs the font's material to show the glyph
        // atlas.
        var renderer = go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = font.material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        return label;
    }

    internal static void BuildItem(GameObject prefab, GearKind kind, Item definition)
    {
        // Removes every mesh renderer and its filter, inactive children included, before the new
        // model is added in this same call.
        foreach (var existing in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var original = existing.GetComponent<MeshFilter>();
            UnityEngine.Object.DestroyImmediate(existing);
            if (original) UnityEngine.Object.DestroyImmediate(original);
        }
        // Colliders on objects that carry ScanNodeProperties are kept for the scan node. All
        // others give way to the single BoxCollider added at the end.
        foreach (var old in prefab.GetComponentsInChildren<Collider>(true))
            if (!old.GetComponent<ScanNodeProperties>()) UnityEngine.Object.DestroyImmediate(old);
        var visual = new GameObject("Nagrodomad model"); visual.layer = prefab.layer; visual.transform.SetParent(prefab.transform, false);
        MeshRenderer body; Vector3 size;
        if (kind is GearKind.Token or GearKind.SuperToken)
        {
            bool gold = kind == GearKind.SuperToken;
            var stem = gold ? "SuperToken" : "RewardToken";
            if (!tokenMeshes.TryGetValue(kind, out var mesh))
            {
                mesh = ReadObj(stem, out _);
                tokenMeshes.Add(kind, mesh);
            }
            // Color order must follow ReadObj's fixed submesh order: metal body, stamped face,
            // patina, then a cyan inlay for the gold token only.
            var colors = gold
                ? new[] { new Color(.82f, .6f, .25f), Color.white, new Color(.095f, .12f, .12f), new Color(.1f, .63f, .65f) }
                : new[] { new Color(.53f, .34f, .16f), Color.white, new Color(.14f, .105f, .07f) };
            // Makes one cached material per color, named stem plus index (RewardToken0 to
            // RewardToken2). Submesh i draws with material i, and the face at index 1 gets metal
            // .5 while the rest get .7.
            Material[] materials = colors.Select((color, i) => Finish(stem + i, color, i == 1 ? .5f : .7f)).ToArray();
            var face = materials[1];
            // Finish caches the face material, so the albedo texture loads only the first time.
            if (!face.GetTexture(face.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex"))
                face.SetTexture(face.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", Texture(stem + "-Albedo.png"));
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            body = visual.AddComponent<MeshRenderer>(); body.sharedMaterials = materials;
            // The collider is a thin disc, thinnest in Z, and the -90 degree X resting rotation
            // lays it flat.
            size = gold ? new Vector3(.152f, .152f, .024f) : new Vector3(.142f, .142f, .018f);
            definition.restingRotation = new Vector3(-90, 0, 0);
            definition.verticalOffset = gold ? .014f : .01f;
        }
        else
        {
            var steel = Finish("Equipment steel", new Color(.16f, .19f, .18f), .7f);
            var paint = Finish("Equipment paint", new Color(.69f, .65f, .5f), .35f);
            var safety = Finish("Safety paint", new Color(.78f, .25f, .08f), .35f);
            var glass = Finish("Core glass", new Color(.09f, .65f, .68f), .35f);
            size = kind == GearKind.GravityVault ? new Vector3(.57f, .36f, .34f) : new Vector3(.27f, .25f, .2f);
            // The body is 88% of the collider size, e.g. .5016 x .3168 x .2992 for the vault, and
            // becomes the item's main renderer.
            body = Part(visual.transform, "Equipment body", PrimitiveType.Cube, Vector3.zero, size * .88f, kind == GearKind.LastShiftKit ? paint : steel);
            // Placed at 55% of the height, just above the body's top at 44%.
            Part(visual.transform, "Handle", PrimitiveType.Cube, Vector3.up * size.y * .55f, new Vector3(size.x * .45f, .035f, .05f), steel);
            if (kind == GearKind.GravityVault)
            {
                Part(visual.transform, "Vault lid", PrimitiveType.Cube, Vector3.up * .17f, new Vector3(.57f, .05f, .34f), paint);
                // i - 2.5 runs from -2.5 to 2.5, so the six cells span x from -.195 to .195.
                for (int i = 0; i < 6; i++) Part(visual.transform, "Cargo cell " + i, PrimitiveType.Cube, new Vector3((i - 2.5f) * .078f, .03f, .16f), new Vector3(.045f, .1f, .018f), glass);
                Text(visual.transform, "Vault label", "GRAVITY VAULT", new Vector3(0, -.08f, .17f), .022f, Color.white);
            }
            else if (kind == GearKind.FreightRift)
            {
                Part(visual.transform, "Portal spool", PrimitiveType.Cylinder, Vector3.zero, new Vector3(.23f, .14f, .23f), glass, Quaternion.Euler(90, 0, 0));
                Text(visual.transform, "Rift label", "RIFT", new Vector3(0, 0, .15f), .045f, Color.white);
            }
            else if (kind == GearKind.LastShiftKit)
            {
                for (int side = -1; side <= 1; side += 2) Part(visual.transform, "Electrode", PrimitiveType.Cube, new Vector3(side * .095f, .05f, .11f), new Vector3(.07f, .07f, .025f), safety);
                Text(visual.transform, "Kit label", "LAST SHIFT", new Vector3(0, -.05f, .102f), .027f, Color.black);
            }
            else
            {
                Part(visual.transform, "Clock core", PrimitiveType.Sphere, Vector3.zero, new Vector3(.21f, .21f, .23f), glass);
                Text(visual.transform, "Core label", "30", new Vector3(0, 0, .125f), .07f, Color.white);
            }
            // The offset is 55% of the height, e.g. .25 * .55 = .1375 for the small box.
            definition.verticalOffset = size.y * .55f;
            definition.restingRotation = Vector3.zero;
        }
        prefab.AddComponent<BoxCollider>().size = size;
        prefab.GetComponent<GrabbableObject>().mainObjectRenderer = body;
        var scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
        if (scan) { scan.headerText = definition.itemName; scan.subText = kind is GearKind.Token or GearKind.SuperToken ? "Insert into Prize-O-Matic" : "Unique reward"; scan.nodeType = 2; scan.transform.localPosition = new Vector3(0, size.y * .5f, 0); }
    }

    /// <summary>
    /// Minimal OBJ reader. Each face corner uses only its position index, so normals and UVs pair
    /// with vertices by list order.
    /// </summary>
    static Mesh ReadObj(string stem, out string[] names)
    {
        var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
        // Predefined names fix the submesh order so it matches BuildItem's color arrays, whatever
        // order the file uses.
        var materialNames = new List<string> { stem == "SuperToken" ? "Gold" : "Brass", "StampedFace", "Patina" };
        if (stem == "SuperToken") materialNames.Add("CyanInlay");
        var triangles = materialNames.Select(_ => new List<int>()).ToList();
        int current = -1;
        using var reader = new StringReader(Encoding.UTF8.GetString(Resource(stem + ".obj")));
        for (string line; (line = reader.ReadLine()) != null;)
        {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (parts.Length == 0) continue;
            // Invariant culture makes decimal points parse the same under any system locale.
            float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);
            if (parts[0] == "v") vertices.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
            else if (parts[0] == "vn") normals.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
            else if (parts[0] == "vt") uvs.Add(new Vector2(F(parts[1]), F(parts[2])));
            else if (parts[0] == "usemtl")
            {
                current = materialNames.IndexOf(parts[1]);
                // An unknown material name becomes a new trailing submesh.
                if (current < 0) { current = materialNames.Count; materialNames.Add(parts[1]); triangles.Add(new List<int>()); }
            }
            else if (parts[0] == "f")
            {
                // Only triangles after a usemtl line are accepted. Indices are 1-based, so a
                // corner written 3/1/3 becomes vertex 2.
                if (current < 0 || parts.Length != 4) throw new InvalidDataException("Invalid token mesh.");
                for (int i = 1; i <= 3; i++) triangles[current].Add(int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture) - 1);
            }
        }
        names = materialNames.ToArray();
        var mesh = new Mesh { name = "Nagrodomad " + stem }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.subMeshCount = triangles.Count;
        for (int i = 0; i < triangles.Count; i++) mesh.SetTriangles(triangles[i], i);
        mesh.RecalculateBounds(); return mesh;
    }
}
