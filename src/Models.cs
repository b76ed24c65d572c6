/*
 * Builds the game objects that show reward tokens, unique gear and freight rifts, and declares
 * plain serializable records for requests, gear, rifts, values, snapshots and events. Models
 * caches materials, primitive meshes, parsed token meshes and one font in static dictionaries, so
 * later calls with the same key reuse the first result. BuildItem strips a prefab's old renderers
 * and colliders, then attaches either an OBJ-parsed token mesh or an equipment model, a box
 * collider and scan-node text. PortalView owns one rift side: the constructor builds its frame,
 * ribbon layers and membrane, Follow rebuilds the animated geometry each call, TickView drives
 * gating and the destination preview, and Dispose releases the per-instance objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Nagrodomad
{
    internal static class Models
    {
        /// <summary>
        /// Keyed by name only, so a later Finish call with an existing name gets the first material
        /// whatever color or metal it passes.
        /// </summary>
        private static readonly Dictionary<string, Material> materials =
            new Dictionary<string, Material>();
        /// <summary>
        /// One mesh per primitive type, shared by every part that Part creates.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> primitives =
            new Dictionary<PrimitiveType, Mesh>();
        /// <summary>
        /// Each token kind's OBJ is parsed once and its mesh is shared by every prefab of that
        /// kind.
        /// </summary>
        private static readonly Dictionary<GearKind, Mesh> tokenMeshes =
            new Dictionary<GearKind, Mesh>();
        private static Font font;

        internal static Material Finish(string name, Color color, float metal = 0.35f)
        {
            if (materials.TryGetValue(name, out Material exact)) return exact;
            // Tries the HDRP lit shader, then Standard, and throws if neither exists, so no
            // material is ever built without a shader.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            if (!shader) throw new InvalidOperationException("No supported material shader.");
            var value = new Material(shader) { name = "Nagrodomad " + name };
            // Each property is set only if the chosen shader has it, letting one path serve both
            // shaders; smoothness is fixed at 0.35 whatever metal is passed.
            if (value.HasProperty("_BaseColor")) value.SetColor("_BaseColor", color);
            if (value.HasProperty("_Color")) value.SetColor("_Color", color);
            if (value.HasProperty("_Metallic")) value.SetFloat("_Metallic", metal);
            if (value.HasProperty("_Smoothness")) value.SetFloat("_Smoothness", 0.35f);
            materials.Add(name, value);
            return value;
        }

        /// <summary>
        /// Returns the whole embedded resource as bytes, so the name must be the full manifest
        /// resource name.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using (Stream stream = typeof(Models).Assembly.GetManifestResourceStream(name))
            using (var buffer = new MemoryStream())
            {
                // GetManifestResourceStream gives null for an unknown name, and disposing a null
                // using variable is allowed, so this check turns that case into a named exception.
                if (stream == null) throw new FileNotFoundException("Missing embedded model asset: " + name);
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        internal static Texture2D Texture(string name)
        {
            // The 2x2 size is a placeholder: LoadImage resizes the texture to the decoded image,
            // and the mipmap flag keeps mip levels for it.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // A failed decode throws with the resource name rather than leaving a blank texture.
            if (!texture.LoadImage(Resource(name))) throw new InvalidDataException(name);
            return texture;
        }

        internal static MeshRenderer Part(Transform parent, string name,
            PrimitiveType primitive, Vector3 position, Vector3 scale, Material material,
            Quaternion? rotation = null)
        {
            // CreatePrimitive also adds a collider, so a throwaway object is made once per type
            // just to take its mesh; parts built here carry only a filter and renderer.
            if (!primitives.TryGetValue(primitive, out Mesh mesh))
            {
                GameObject temporary = GameObject.CreatePrimitive(primitive);
                mesh = temporary.GetComponent<MeshFilter>().sharedMesh;
                primitives.Add(primitive, mesh);
                // Destroying the temporary object does not destroy the built-in mesh its filter
                // referenced, so the cached mesh stays valid.
                UnityEngine.Object.DestroyImmediate(temporary);
            }
            var child = new GameObject(name) { layer = parent.gameObject.layer };
            // Parenting with worldPositionStays false makes position, scale and rotation below
            // local to the parent.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            child.transform.localScale = scale;
            child.transform.localRotation = rotation ?? Quaternion.identity;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return renderer;
        }

        internal static TextMesh Text(Transform parent, string name, string text,
            Vector3 position, float size, Color color)
        {
            // The OS font is created once, on the first Text call, and then shared by every label.
            if (!font) font = Font.CreateDynamicFontFromOSFont("Consolas", 48);
            var child = new GameObject(name);
            child.layer = parent.gameObject.layer;
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            // Turned half a turn about Y, so the label reads from the side opposite an unrotated
            // TextMesh.
            child.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            TextMesh value = child.AddComponent<TextMesh>();
            value.font = font;
            value.fontSize = 48;
            value.characterSize = size;
            value.anchor = TextAnchor.MiddleCenter;
            value.alignment = TextAlignment.Center;
            value.color = color;
            value.text = text;
            // Adding a TextMesh also adds a MeshRenderer, which is fetched here; it needs the
            // font's material or the glyphs would not draw.
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = font.material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return value;
        }

        /// <summary>
        /// Every renderer, filter and collider already under the prefab is removed, except
        /// colliders on scan-node objects, before the new model is attached under a child named
        /// "Nagrodomad model". The resulting volume sizes the box collider and places the scan
        /// node.
        /// </summary>
        internal static void BuildItem(GameObject prefab, GearKind kind, Item definition)
        {
            // The true argument includes inactive children, so hidden renderers are removed as
            // well.
            foreach (MeshRenderer oldRenderer in
                prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter oldFilter = oldRenderer.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(oldRenderer);
                if (oldFilter) UnityEngine.Object.DestroyImmediate(oldFilter);
            }
            // Colliders on objects that hold ScanNodeProperties survive; all others go before the
            // new BoxCollider is added.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (!collider.GetComponent<ScanNodeProperties>())
                    UnityEngine.Object.DestroyImmediate(collider);

            var model = new GameObject("Nagrodomad model");
            model.layer = prefab.layer;
            model.transform.SetParent(prefab.transform, false);
            MeshRenderer renderer;
            Vector3 volume;
            if (kind == GearKind.Token || kind == GearKind.SuperToken)
            {
                bool premium = kind == GearKind.SuperToken;
                string stem = premium ? "SuperToken" : "RewardToken";
                if (!tokenMeshes.TryGetValue(kind, out Mesh mesh))
                {
                    mesh = ReadObj(stem);
                    tokenMeshes.Add(kind, mesh);
                }
                // Color order matches ReadObj's submesh order: body metal, StampedFace, Patina
                // and, for the super token, CyanInlay. Index 1 is the white face with metal 0.5,
                // the rest use 0.7, and the cache keys are stem plus index, e.g. "RewardToken1".
                Material[] shared = (premium
                    ? new[] { new Color(.82f, .60f, .25f), Color.white,
                        new Color(.095f, .12f, .12f), new Color(.1f, .63f, .65f) }
                    : new[] { new Color(.53f, .34f, .16f), Color.white,
                        new Color(.14f, .105f, .07f) })
                    .Select((color, i) => Finish(stem + i, color, i == 1 ? .5f : .7f))
                    .ToArray();
                Material face = shared[1];
                // HDRP names its albedo slot _BaseColorMap and Standard uses _MainTex.
                string property = face.HasProperty("_BaseColorMap") ? "_BaseColorMap" :
                    "_MainTex";
                // The face material is cached, so the albedo PNG is decoded only on the first
                // build of each token kind.
                if (!face.GetTexture(property))
                    face.SetTexture(property,
                        Texture(stem + "-Albedo.png"));
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = model.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = shared;
                // Tokens are thin discs, .142 or .152 wide and .018 or .024 deep on Z; this size
                // becomes the collider and sets the scan node's height.
                volume = premium ? new Vector3(.152f, .152f, .024f) :
                    new Vector3(.142f, .142f, .018f);
                definition.restingRotation = new Vector3(-90f, 0f, 0f);
                // Offsets sit a little above half the disc depth: .01 against .009 and .014
                // against .012.
                definition.verticalOffset = premium ? .014f : .01f;
            }
            else
            {
                renderer = EquipmentModels.Build(model.transform, kind, out volume);
                // Half the model's height, e.g. a volume height of .4 gives an offset of .2.
                definition.verticalOffset = volume.y * .5f;
                definition.restingRotation = Vector3.zero;
            }

            // The collider is centred on the prefab origin with the model's full volume.
            prefab.AddComponent<BoxCollider>().size = volume;
            // The prefab must already have a GrabbableObject; the renderer returned above becomes
            // its main renderer.
            GrabbableObject grabbable = prefab.GetComponent<GrabbableObject>();
            grabbable.mainObjectRenderer = renderer;
            var scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan)
            {
                scan.headerText = definition.itemName;
                scan.subText = (kind == GearKind.Token || kind == GearKind.SuperToken) ?
                    "Insert into Prize-O-Matic" : "Unique reward";
                scan.nodeType = 2;
                // Lifts the scan node to the top of the volume, e.g. .012 for a .024-tall volume.
                scan.transform.localPosition = new Vector3(0f, volume.y * .5f, 0f);
            }
        }

        /// <summary>
        /// Reads only v, vn, vt, usemtl and triangular f lines; every other keyword is skipped.
        /// Faces use only the position index, so the file's normals and UVs must already line up
        /// with its vertex list one-for-one.
        /// </summary>
        private static Mesh ReadObj(string stem)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            // Preset names fix submesh order to match the materials array in BuildItem; a usemtl
            // name not listed here is appended as an extra submesh.
            var names = new List<string>
                { stem == "SuperToken" ? "Gold" : "Brass", "StampedFace", "Patina" };
            if (stem == "SuperToken") names.Add("CyanInlay");
            var slots = names.Select(_ => new List<int>()).ToList();
            // Stays -1 until the first usemtl, so a face that comes before any usemtl throws.
            int material = -1;
            using (var reader = new StringReader(Encoding.UTF8.GetString(
                Resource(stem + ".obj"))))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Fields are split on spaces only, with repeated spaces collapsed; blank lines
                    // are skipped.
                    string[] part = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (part.Length == 0) continue;
                    if (part[0] == "v") vertices.Add(new Vector3(F(part[1]), F(part[2]), F(part[3])));
                    else if (part[0] == "vn") normals.Add(new Vector3(F(part[1]), F(part[2]), F(part[3])));
                    else if (part[0] == "vt") uvs.Add(new Vector2(F(part[1]), F(part[2])));
                    else if (part[0] == "usemtl")
                    {
                        material = names.IndexOf(part[1]);
                        if (material < 0)
                        {
                            material = names.Count;
                            names.Add(part[1]);
                            slots.Add(new List<int>());
                        }
                    }
                    else if (part[0] == "f")
                    {
                        // Any face that is not exactly three corners is rejected.
                        if (material < 0 || part.Length != 4) throw new InvalidDataException("Invalid token mesh.");
                        for (int corner = 1; corner <= 3; corner++)
                            slots[material].Add(int.Parse(part[corner].Split('/')[0],
                                CultureInfo.InvariantCulture) - 1);
                    }
                }
            }
            var mesh = new Mesh { name = "Nagrodomad " + stem };
            // Normals and UVs are assigned in the same list order as positions.
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // One submesh per material name, including preset names with no faces.
            mesh.subMeshCount = slots.Count;
            for (int i = 0; i < slots.Count; i++) mesh.SetTriangles(slots[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Invariant culture keeps "0.5" parsing the same on machines whose locale uses a comma
        /// decimal.
        /// </summary>
        private static float F(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Public fields with initialisers: Protocol starts at 1 and the strings start empty rather
    /// than null for instances built in code.
    /// </summary>
    [Serializable]
    internal sealed class Request
    {
        public int Protocol = 1;
        public string Op = "";
        public int Serial;
        public int Side;
        public ulong Object;
        public bool Release;
        public string Identity = "";
        public Point Aim;
    }

    /// <summary>
    /// Kind is stored as an int rather than as an enum.
    /// </summary>
    [Serializable]
    internal sealed class GearState
    {
        public ulong Object;
        public int Serial;
        public int Kind;
        public int Unpacks;
        public int CargoCount;
        public bool Ship;
        public bool Elevator;
        public bool Inside;
        public float Weight;
    }

    /// <summary>
    /// One record holds both endpoints, A and B, under a single Serial, plus the Until time.
    /// </summary>
    [Serializable]
    internal sealed class RiftState
    {
        public int Serial;
        public Point A;
        public Point B;
        public double Until;
    }

    [Serializable]
    internal sealed class ValueState
    {
        public ulong Object;
        public int Value;
        public Cargo State;
    }

    /// <summary>
    /// The three lists are created with the object, so a new snapshot has empty lists rather than
    /// null ones.
    /// </summary>
    [Serializable]
    internal sealed class Snapshot
    {
        public int Protocol = 1;
        public long Revision;
        public string Campaign = "";
        public bool Company;
        public Point Machine;
        public DrawRecord Draw;
        public RewardReceipt Receipt;
        public double FreezeUntil;
        public List<GearState> Gear = new List<GearState>();
        public List<RiftState> Rifts = new List<RiftState>();
        public List<ValueState> Values = new List<ValueState>();
    }

    /// <summary>
    /// Protocol starts at 1 and the strings start empty for events built in code.
    /// </summary>
    [Serializable]
    internal sealed class NetEvent
    {
        public int Protocol = 1;
        public string Op = "";
        public int Slot;
        public string Text = "";
        public string Key = "";
        public ulong Player;
        public ulong Object;
        public float Weight;
        public double At;
        public Point Point;
    }

    /// <summary>
    /// Geometry is built in local rim space, where Boundary's ellipse has about .94 half-height,
    /// and the rim's scale stretches it to portal size. Follow must be called repeatedly to animate
    /// it; nothing here runs on its own.
    /// </summary>
    internal sealed class PortalView : IDisposable
    {
        private readonly NagroPlugin plugin;
        private readonly GameObject root;
        private readonly GameObject rim;
        private readonly GameObject membrane;
        private readonly MeshRenderer membraneRenderer;
        private readonly int serial;
        private readonly int side;
        private Point destination;
        /// <summary>
        /// Halo holds 192 quads, two bands per segment (96 outer, 96 inner); edge holds one quad
        /// per segment.
        /// </summary>
        private readonly GearEffects.Ribbons halo;
        private readonly GearEffects.Ribbons edge;
        /// <summary>
        /// 272 lines is two faces of 136 each: 4 streams of 28 steps plus 24 sparks.
        /// </summary>
        private readonly GearEffects.Ribbons currents;
        private readonly Material surfaceMaterial;
        private readonly Material turbulence;
        /// <summary>
        /// Static, built once by PrepareSurface and shared by every portal; Dispose leaves them
        /// alive.
        /// </summary>
        private static Texture2D fieldTexture;
        private static Mesh surfaceMesh;
        internal const float Height = 3.1f;
        internal const float Width = 1.55f;
        internal const float CenterHeight = 1.55f;
        private const int Segments = 96;
        private const int Sparks = 24;
        private bool linked;
        private double until;
        /// <summary>
        /// Unscaled time when the link last went from off to on, used for the open animation and
        /// the TickView delay.
        /// </summary>
        private float openedAt;
        internal Point Anchor;
        internal PortalPreview Preview;

        /// <summary>
        /// Unity's object bool makes this false once root has been destroyed.
        /// </summary>
        internal bool Alive { get { return root; } }
        /// <summary>
        /// Needs both a link and an expiry later than the plugin's current time.
        /// </summary>
        internal bool IsOpen { get { return linked && until > plugin.Now; } }

        internal PortalView(NagroPlugin plugin, int serial, int side, Point point)
        {
            this.plugin = plugin;
            Anchor = point;
            this.serial = serial;
            this.side = side;
            root = new GameObject("Freight Rift " + serial + " " + side);
            rim = new GameObject("Rift frame");
            rim.transform.SetParent(root.transform, false);
            rim.transform.localPosition = new Vector3(0f, CenterHeight, 0f);
            halo = new GearEffects.Ribbons("Rift outer corona", 192, PrizeSymbols.Ink(
                "Rift corona ink", new Color(.055f, .22f, .24f)));
            edge = new GearEffects.Ribbons("Rift luminous fracture", Segments,
                PrizeSymbols.Ink("Rift fracture ink", new Color(.46f, .87f, .88f)));
            currents = new GearEffects.Ribbons("Rift inward currents", 272,
                PrizeSymbols.Ink("Rift current ink", new Color(.08f, .30f, .34f)));
            foreach (GearEffects.Ribbons ribbon in new[] { halo, edge, currents })
                ribbon.Root.transform.SetParent(rim.transform, false);
            PrepareSurface();
            // A copy of the ink material, so this portal's texture and scrolling offset affect no
            // other portal.
            surfaceMaterial = new Material(PrizeSymbols.Ink("Rift field base", Color.white))
                { name = "Freight Rift field instance" };
            string map = surfaceMaterial.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" :
                "_MainTex";
            surfaceMaterial.SetTexture(map, fieldTexture);
            turbulence = PortalPreview.Turbulence(surfaceMaterial);
            membrane = new GameObject("Rift depth field")
                { layer = 2 };
            membrane.transform.SetParent(rim.transform, false);
            // Sits 0.004 in front of the z=0 plane where the frame ribbons are drawn, so the two
            // surfaces do not share a plane.
            membrane.transform.localPosition = Vector3.forward * .004f;
            membrane.AddComponent<MeshFilter>().sharedMesh = surfaceMesh;
            membraneRenderer = membrane.AddComponent<MeshRenderer>();
            membraneRenderer.sharedMaterial = surfaceMaterial;
            membraneRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            membraneRenderer.receiveShadows = false;
            // Called once here so the portal is placed and drawn before its first frame.
            Follow();
        }

        internal void SetLink(bool value, double expires, Point target = null)
        {
            // openedAt is reset only on an off-to-on change, so repeated SetLink(true) calls do
            // not restart the opening animation; destination is replaced on every call and becomes
            // null when target is omitted.
            if (value && !linked) openedAt = Time.unscaledTime;
            linked = value;
            until = expires;
            destination = target;
        }

        internal void Follow()
        {
            // Does nothing after disposal or while no anchor is set.
            if (!root || Anchor == null) return;
            bool live = IsOpen;
            // A link that has expired hides the whole portal, while an unlinked one stays visible
            // in its closed look.
            if (linked && !live) { root.SetActive(false); return; }
            root.SetActive(true);
            Point resolved = plugin.Resolve(Anchor);
            root.transform.SetPositionAndRotation(NagroPlugin.V(resolved),
                Quaternion.Euler(0f, resolved.Yaw, 0f));
            float time = Time.unscaledTime;
            // Opens over .85 s; .425 s after opening SmoothStep gives .5, so horizontal is about
            // .5275 before the pulse.
            float amount = live ? Mathf.SmoothStep(0f, 1f, (time - openedAt) / .85f) : 0f;
            float pulse = 1f + Mathf.Sin(time * 1.8f) * .008f;
            float horizontal = Mathf.Lerp(.055f, 1f, amount) * pulse;
            // Fully open, X scale is about 1.27 and Y is 1.55/1.02, about 1.52.
            rim.transform.localScale = new Vector3(horizontal * 1.55f / 1.22f,
                CenterHeight / 1.02f, 1f);
            // The membrane shows only once the opening passes 3 percent, so the nearly shut slit
            // shows no field.
            membrane.SetActive(live && amount > .03f);
            currents.Root.SetActive(live);
            // Sideways: a horizontal current rides each surface without letting
            // the present texture climb the vertical portal edge.
            if (live)
            {
                string map = surfaceMaterial.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" : "_MainTex";
                // Only U scrolls, which fits the texture's repeating U and clamped V wrap modes.
                surfaceMaterial.SetTextureOffset(map, new Vector2(time * -.035f, 0f));
                turbulence.SetTextureOffset(map, new Vector2(time * -.035f, 0f));
            }
            // Urgency is 0 while 8 s or more remain and reaches 1 at expiry, e.g. 2 s left gives
            // .75; a closed portal uses .3.
            float urgency = live ? Mathf.Clamp01((8f - (float)(until - plugin.Now)) / 8f) : .3f;
            // Urgency deepens a fast flicker in the halo's outer radius of up to 4 percent.
            float acceleration = 1f + Mathf.Sin(time * 21f) * .04f * urgency;
            Vector3 normal = Vector3.forward;
            // Each segment writes three quads: outer halo slot a, inner halo slot Segments+a and
            // edge slot a.
            for (int a = 0; a < Segments; a++)
            {
                float a0 = a * Mathf.PI * 2f / Segments;
                float a1 = (a + 1) * Mathf.PI * 2f / Segments;
                Vector3 p0 = Boundary(a0, time, live), p1 = Boundary(a1, time, live);
                // Band thickness varies between .005 and .011 around the ring.
                float d0 = .008f + .003f * Mathf.Sin(a0 * 11f - time * 8f);
                float d1 = .008f + .003f * Mathf.Sin(a1 * 11f - time * 8f);
                halo.Quad(a, p0 * (1f + .07f * acceleration), p1 * (1f + .07f * acceleration),
                    p1 * (1f + d1), p0 * (1f + d0));
                halo.Quad(Segments + a, p0 * (1f - d0), p1 * (1f - d1), p1 * .94f, p0 * .94f);
                edge.Quad(a, p0 * (1f + d0), p1 * (1f + d1), p1 * (1f - d1), p0 * (1f - d0));
            }
            if (live)
            {
                // Both arms draw the same streams and sparks, at z +.015 and -.015, so they show
                // from both faces, in slots starting at 0 and 136.
                for (int arm = 0; arm < 2; arm++)
                {
                    int offset = arm == 0 ? 0 : 136;
                    float sign = arm == 0 ? .015f : -.015f;
                    for (int stream = 0; stream < 4; stream++)
                    {
                        for (int step = 0; step < 28; step++)
                        {
                            float t0 = step / 28f;
                            float t1 = (step + 1) / 28f;
                            Vector3 v0 = Stream(t0, stream, time), v1 = Stream(t1, stream, time);
                            v0.z = v1.z = sign;
                            // Slots run from offset+0 to offset+111, and width grows from .0015 at
                            // the centre to .0045 outward.
                            currents.Line(offset + stream * 28 + step, v0, v1,
                                .0015f + t0 * .003f, normal);
                        }
                    }
                    for (int spark = 0; spark < Sparks; spark++)
                    {
                        // Each spark has its own phase; as cycle goes 0 to 1 its radius shrinks
                        // from 1.2 to .73, so it drifts inward, and its width follows
                        // sin(cycle*pi), fading in and out.
                        float cycle = Mathf.Repeat(time * .22f +
                            spark * .618034f, 1f);
                        float angle = spark * 2.39996f - time * .38f;
                        float radius = 1.2f - cycle * .47f;
                        Vector3 v0 = new Vector3(Mathf.Cos(angle) * .58f * radius,
                            Mathf.Sin(angle) * .94f * radius, sign);
                        Vector3 v1 = new Vector3(Mathf.Cos(angle - .025f) * .58f *
                            (radius - .04f), Mathf.Sin(angle - .025f) * .94f *
                            (radius - .04f), sign);
                        // Sparks take slots offset+112 to offset+135, after the 112 stream lines.
                        currents.Line(offset + 112 + spark, v0, v1,
                            Mathf.Sin(cycle * Mathf.PI) * .005f, normal);
                    }
                }
                // Currents are flushed only while live; otherwise their root was hidden above.
                currents.Flush();
            }
            halo.Flush();
            edge.Flush();
        }

        /// <summary>
        /// Waits .65 s after opening before it gates or previews. The preview is built only when
        /// the view camera is near and is then kept, and the membrane switches to the turbulence
        /// material once the preview reports ready.
        /// </summary>
        internal void TickView()
        {
            if (!root || !IsOpen || Time.unscaledTime - openedAt < .65f) return;
            plugin.TryAutomaticGate(serial, side, plugin.Resolve(Anchor));
            if (destination == null) return;
            if (Preview == null)
            {
                if (!PortalPreview.NearView(NagroPlugin.ViewCamera, root.transform)) return;
                Preview = new PortalPreview(rim.transform, surfaceMesh,
                    serial + ":" + side);
            }
            Preview.Tick(NagroPlugin.ViewCamera, root.transform,
                plugin.Resolve(destination));
            Material desired = Preview.Ready ? turbulence : surfaceMaterial;
            // The material is set only on a change, rather than on every tick.
            if (membraneRenderer.sharedMaterial != desired)
                membraneRenderer.sharedMaterial = desired;
        }

        /// <summary>
        /// Ellipse .57 wide and .94 tall with a ripple of at most ±.009; a closed rift triples the
        /// ripple, so radius peaks near 1.027 instead of 1.009.
        /// </summary>
        private static Vector3 Boundary(float angle, float time, bool open)
        {
            float noise = Mathf.Sin(angle * 13f + time * 2.3f) * .006f +
                Mathf.Sin(angle * 29f - time * 4f) * .003f;
            float radius = 1f + noise * (open ? 1f : 3f);
            return new Vector3(Mathf.Cos(angle) * .57f * radius,
                Mathf.Sin(angle) * .94f * radius, 0f);
        }

        /// <summary>
        /// Spiral arm whose radius goes from .40 to .96 as t goes 0 to 1 while its angle advances
        /// 2.1 rad. Arms sit a quarter turn apart and rotate with time; callers overwrite z.
        /// </summary>
        private static Vector3 Stream(float t, int arm, float time)
        {
            float radius = .40f + t * .56f;
            float angle = arm * Mathf.PI * .5f + t * 2.1f - time * .55f +
                Mathf.Sin(t * 9f + arm + time) * .045f;
            return new Vector3(Mathf.Cos(angle) * .56f * radius,
                Mathf.Sin(angle) * .93f * radius, .012f);
        }

        /// <summary>
        /// Each static asset is built only if absent, so the work happens for the first portal
        /// only.
        /// </summary>
        private static void PrepareSurface()
        {
            if (!fieldTexture)
            {
                const int width = 256, height = 128;
                fieldTexture = new Texture2D(width, height, TextureFormat.RGBA32, true)
                    { name = "Freight Rift turbulent depth", wrapModeU = TextureWrapMode.Repeat,
                    wrapModeV = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                Color[] pixels = new Color[width * height];
                for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Rows map to radius, 0 at the centre to 1 at the rim, and (1 - radius) * 7
                    // twists the angle into a spiral.
                    float radius = y / (height - 1f);
                    float angle = x * Mathf.PI * 2f / width + (1f - radius) * 7f;
                    float warp = Mathf.PerlinNoise(Mathf.Cos(angle) * 3f + 8f,
                        Mathf.Sin(angle) * 3f + radius * 5f);
                    float ribbon = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(angle * 7f +
                        warp * 5f + radius * 23f)), 12f);
                    float core = Mathf.Pow(radius, 6f);
                    // Scaling by radius squared keeps the centre dark, and radius to the sixth
                    // adds glow near the outer rows.
                    float light = (ribbon * .5f + warp * .16f) * radius * radius + core * .25f;
                    pixels[y * width + x] = new Color(.007f + light * .16f,
                        .012f + light * .40f, .018f + light * .48f, 1f);
                }
                fieldTexture.SetPixels(pixels);
                // Apply(true, true) builds mipmaps and drops the CPU copy, so the texture cannot
                // be read or rewritten afterwards.
                fieldTexture.Apply(true, true);
            }
            if (surfaceMesh) return;
            // 19 rings of 97 vertices gives 1843 vertices; 18*96*12 gives 20736 indices, four
            // triangles per cell covering both windings so the membrane shows from either side.
            const int segments = 96, rows = 18;
            Vector3[] vertices = new Vector3[(rows + 1) * (segments + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[rows * segments * 12];
            for (int ring = 0; ring <= rows; ring++)
            for (int step = 0; step <= segments; step++)
            {
                float radius = ring / (float)rows;
                float angle = step * Mathf.PI * 2f / segments;
                int index = ring * (segments + 1) + step;
                // Ellipse .53 by .874, just inside Boundary's .57 by .94 frame.
                vertices[index] = new Vector3(Mathf.Cos(angle) * .53f * radius,
                    Mathf.Sin(angle) * .874f * radius, 0f);
                uvs[index] = new Vector2(step / (float)segments, radius);
                // The last ring and the repeated seam column, with u equal to 1, only supply
                // vertices, so the texture wraps without a gap.
                if (ring == rows || step == segments) continue;
                int triangle = (ring * segments + step) * 12;
                int topRight = index + segments + 1;
                int[] values = {
                    index, topRight + 1, topRight,
                    index, index + 1, topRight + 1,
                    index, topRight, topRight + 1,
                    index, topRight + 1, index + 1
                };
                for (int i = 0; i < 12; i++) triangles[triangle + i] = values[i];
            }
            surfaceMesh = new Mesh { name = "Freight Rift depth membrane",
                vertices = vertices, uv = uvs, triangles = triangles };
            surfaceMesh.RecalculateBounds();
        }

        /// <summary>
        /// Frees the ribbons, preview, root and both per-instance materials; the shared field
        /// texture and membrane mesh stay for other portals.
        /// </summary>
        public void Dispose()
        {
            halo.Dispose();
            edge.Dispose();
            currents.Dispose();
            Preview?.Dispose();
            Preview = null;
            if (root) UnityEngine.Object.Destroy(root);
            if (surfaceMaterial) UnityEngine.Object.Destroy(surfaceMaterial);
            if (turbulence) UnityEngine.Object.Destroy(turbulence);
        }
    }
}
