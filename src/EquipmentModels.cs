/*
 * Procedurally assembles a prize equipment model under a given parent from scaled copies of one
 * chamfered box mesh and generated torus meshes, then merges every non-animated piece into one
 * mesh per material. Build creates a temporary assembly and lets one of four kind builders fill
 * it. Each builder registers the rotor pivot, pulsing lamps and, for the vault, counter pieces on
 * an EquipmentMotion component. Build then measures the bounds, merges the static pieces and
 * destroys their originals. Generated meshes live in one static dictionary shared by all calls, so
 * the shell, each ring size and each kind's merged meshes are built once and reused;
 * EquipmentMotion then spins the rotor and pulses the lamps every frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nagrodomad;

internal static class EquipmentModels {
  /// <summary>
  /// Each property calls its factory on every read; the returned material's name becomes part of
  /// the merged-mesh cache key in Build.
  /// </summary>
  static Material Steel => Models.Finish("Tool gunmetal", new(.18F, .21F, .2F), .72F);
  static Material Rubber => Models.Finish("Tool rubber", new(.035F, .045F, .043F), .05F);
  static Material Paint => Models.Finish("Tool olive enamel", new(.34F, .38F, .29F), .25F);
  static Material Bone => Models.Finish("Tool aged ceramic", new(.66F, .65F, .52F), .16F);
  static Material Copper => Models.Finish("Tool copper", new(.48F, .24F, .10F), .76F);
  static Material Orange => Models.Finish("Tool safety ochre", new(.73F, .36F, .09F), .22F);
  static Material Cyan => PrizeSymbols.Ink("Tool ice emitter", new(.30F, .83F, .89F));
  static Material Green => PrizeSymbols.Ink("Tool medical emitter", new(.54F, .91F, .64F));
  static Material Amber => PrizeSymbols.Ink("Tool amber emitter", new(.96F, .62F, .20F));

  /// <summary>
  /// Returns one merged renderer for previews and outputs the model's size in the parent's local
  /// space. Afterwards the parent holds the merged parts plus the assembly, which keeps only the
  /// rotor, lamps and counter pieces.
  /// </summary>
  internal static MeshRenderer Build(Transform parent, GearKind kind, out Vector3 bounds) {
    Transform assembly = new GameObject("Equipment assembly").transform;
    assembly.SetParent(parent, false);
    EquipmentMotion motion = parent.gameObject.AddComponent<EquipmentMotion>();
    // The counter must exist before Vault runs, because Vault adds its cargo lights and segments
    // straight into it.
    if (kind == GearKind.GravityVault) motion.Counter = parent.gameObject.AddComponent<VaultDisplay>();
    if (kind == GearKind.GravityVault) Vault(assembly, motion);
    else if (kind == GearKind.FreightRift) Projector(assembly, motion);
    else if (kind == GearKind.LastShiftKit) Medical(assembly, motion);
    else Core(assembly, motion);
    MeshRenderer[] renderers = assembly.GetComponentsInChildren<MeshRenderer>();
    // Starting from a zero-size box at the origin means the origin always lies inside the bounds,
    // even if every vertex is off to one side.
    Bounds total = new(Vector3.zero, Vector3.zero);
    foreach (MeshRenderer renderer in renderers)
      foreach (Vector3 vertex in renderer.GetComponent<MeshFilter>().sharedMesh.vertices)
        total.Encapsulate(parent.InverseTransformPoint(renderer.transform.TransformPoint(vertex)));
    bounds = total.size;
    // Only pieces that never move or rescale are merged; rotor children, registered lamps and
    // counter-owned renderers keep their own objects so EquipmentMotion and the counter can still
    // drive them.
    MeshRenderer[] parts = renderers.Where(r => (!motion.Rotor || !r.transform.IsChildOf(motion.Rotor))
      && !motion.IsLamp(r.transform) && (!motion.Counter || !motion.Counter.Owns(r))).ToArray();
    MeshRenderer preview = null;
    foreach (IGrouping<Material, MeshRenderer> group in parts.GroupBy(r => r.sharedMaterial)) {
      // The key pairs kind with material name, so a later Build of the same kind reuses the first
      // merged mesh instead of combining again; the builders take no other input, so the geometry
      // matches.
      string key = kind + ":" + group.Key.name;
      if (!meshes.TryGetValue(key, out Mesh mesh)) {
        mesh = new Mesh { name = "Prize equipment " + key };
        mesh.CombineMeshes(group.Select(r => new CombineInstance {
          mesh = r.GetComponent<MeshFilter>().sharedMesh,
          transform = parent.worldToLocalMatrix * r.transform.localToWorldMatrix
        }).ToArray(), true, true);
        meshes.Add(key, mesh);
      }
      GameObject part = new(group.Key.name) { layer = parent.gameObject.layer };
      part.transform.SetParent(parent, false);
      part.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = part.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = group.Key;
      // The first group's renderer is the default; a group whose material equals what Steel
      // returns takes over.
      if (!preview || group.Key == Steel) preview = renderer;
      // DestroyImmediate removes the originals within this call, so they do not keep rendering
      // over the merged copy.
      foreach (MeshRenderer dynamic in group) Object.DestroyImmediate(dynamic.gameObject);
    }
    // Offsets the parent by the negated bounds centre, so with no parent rotation or scale the
    // model's centre lands on the grandparent's origin; a centre of (0, .01, .02) moves the parent
    // to (0, -.01, -.02).
    parent.localPosition = -total.center;
    return preview;
  }

  // Gravity Vault styling: an olive pressure shell with a recessed cargo door and an unpack counter.
  static void Vault(Transform root, EquipmentMotion motion) {
    Box(root, "Pressure shell", Vector3.zero, new(.49F, .27F, .29F), Paint);
    Box(root, "Recessed cargo door", new(0F, .018F, .151F), new(.39F, .20F, .024F), Rubber);
    Box(root, "Armored upper rim", new(0F, .14F, 0F), new(.53F, .045F, .32F), Bone);
    Box(root, "Lower rail", new(0F, -.135F, 0F), new(.53F, .04F, .32F), Steel);
    Handle(root, .205F, .23F, .06F);
    // side takes -1 then 1, mirroring each piece across x.
    for (int side = -1; side <= 1; side += 2) {
      Box(root, "Corner bumper", new(side * .245F, -.012F, 0F), new(.045F, .25F, .33F), Rubber);
      Box(root, "Cargo lock", new(side * .185F, .105F, .174F), new(.05F, .085F, .025F), Copper);
      Bolt(root, new(side * .225F, -.1F, .17F)); Bolt(root, new(side * .225F, .1F, .17F));
    }
    Ring(root, "Gravity impeller", new(-.09F, .006F, .174F), .074F, .009F, Steel);
    Ring(root, "Containment field", new(-.09F, .006F, .182F), .058F, .004F, Cyan);
    // The pivot sits just in front of both rings so the blades spin over them.
    motion.Rotor = Pivot(root, new(-.09F, .006F, .184F));
    for (int blade = 0; blade < 3; blade++) Box(motion.Rotor, "Impeller blade",
      Quaternion.Euler(0F, 0F, blade * 120F) * new Vector3(0F, .031F, 0F), new(.014F, .043F, .008F), Copper, blade * 120 + 28);
    Box(root, "Unpack counter recess", new(.106F, -.01F, .18F), new(.143F, .142F, .018F), Steel);
    Box(root, "Unpack counter glass", new(.106F, -.01F, .192F), new(.124F, .122F, .005F), Rubber);
    for (int column = 0; column < 6; column++) {
      // Six columns step .0195 along x, from .057 to .1545.
      Vector3 point = new(.057F + column * .0195F, .032F, .197F);
      Box(root, "Cargo slot", point, new(.013F, .019F, .004F), Paint);
      // The lit piece is smaller than its painted slot and sits .003 in front of it, so the slot
      // frames it.
      motion.Counter.Cargo.Add(Box(root, "Loaded cargo light", point + Vector3.forward * .003F, new(.009F, .015F, .003F), Cyan));
    }
    // Seven points lay out a seven-segment digit: index 0 top, 3 bottom, 6 middle, the rest the
    // four upright strokes.
    Vector2[] counterShape = { new(0,.033F), new(.021F,.017F), new(.021F,-.017F), new(0,-.033F), new(-.021F,-.017F), new(-.021F,.017F), Vector2.zero };
    for (int i = 0; i < counterShape.Length; i++) {
      Vector3 point = new(.106F - counterShape[i].x, -.018F + counterShape[i].y, .197F);
      // Indices 0, 3 and 6 get a wide flat bar, the others a tall thin one; x is subtracted from
      // .106, mirroring the shape.
      Vector3 size = i is 0 or 3 or 6 ? new(.035F, .006F, .004F) : new(.006F, .026F, .004F);
      Box(root, "Counter segment slot", point, size, Paint);
      motion.Counter.Segments.Add(Box(root, "Remaining unpack segment", point + Vector3.forward * .003F, size, Amber));
    }
    Scuffs(root, new(0F, -.11F, .172F), .35F);
  }

  // Freight Rift styling: ceramic-edged optical mouth with cyan emitters.
  static void Projector(Transform root, EquipmentMotion motion) {
    Box(root, "Projector chassis", new(0F, -.035F, -.02F), new(.235F, .19F, .23F), Steel);
    Box(root, "Ceramic spine", new(0F, .072F, -.018F), new(.16F, .03F, .27F), Bone);
    Handle(root, .13F, .15F, -.035F);
    Models.Part(root, "Field chamber", PrimitiveType.Cylinder, new(0F, 0F, .055F), new(.17F, .075F, .17F), Rubber, Quaternion.Euler(90F, 0F, 0F));
    // Four windings step .029 along z, from .015 to .102.
    for (int i = 0; i < 4; i++) Ring(root, "Induction winding", new(0F, 0F, .015F + i * .029F), .091F, .009F, Copper);
    Ring(root, "Emitter collar", new(0F, 0F, .142F), .108F, .015F, Steel);
    Ring(root, "Emitter aperture", new(0F, 0F, .157F), .076F, .006F, Cyan);
    motion.Rotor = Pivot(root, new(0F, 0F, .163F));
    for (int i = 0; i < 3; i++) {
      float angle = i * 120F;
      Box(motion.Rotor, "Iris petal", Quaternion.Euler(0F, 0F, angle) * new Vector3(0F, .043F, 0F), new(.035F, .048F, .009F), Paint, angle + 30F);
      Box(root, "Ceramic emitter jaw", Quaternion.Euler(0F, 0F, angle) * new Vector3(0F, .107F, .108F), new(.05F, .05F, .105F), Bone, angle);
      // Jaw and emitter share one angle, so each emitter sits just past its jaw's front face; only
      // emitters pulse.
      motion.Lamp(Box(root, "Jaw emitter", Quaternion.Euler(0F, 0F, angle) * new Vector3(0F, .107F, .164F), new(.025F, .014F, .006F), Cyan, angle).transform);
    }
    Vents(root, new(0F, -.087F, .103F), 5, .021F);
    Scuffs(root, new(0F, -.12F, .1F), .19F);
  }

  // Last Shift Kit styling: cream clinical module with high-visibility medical cross.
  static void Medical(Transform root, EquipmentMotion motion) {
    Box(root, "Medical power pack", Vector3.zero, new(.29F, .23F, .155F), Bone);
    Box(root, "Rubber surround", new(0F, -.106F, 0F), new(.31F, .055F, .18F), Rubber);
    Box(root, "Recessed pulse monitor", new(-.065F, .023F, .085F), new(.116F, .104F, .018F), Rubber);
    Handle(root, .15F, .17F, 0F);
    for (int side = -1; side <= 1; side += 2) {
      Box(root, "Electrode dock", new(side * .104F, -.025F, -.106F), new(.075F, .15F, .045F), Steel);
      Box(root, "Copper paddle", new(side * .104F, -.02F, -.133F), new(.055F, .108F, .014F), Copper);
      Bolt(root, new(side * .125F, .09F, .087F));
      for (int line = 0; line < 5; line++) Box(root, "Cable strain relief", new(side * .12F, -.1F + line * .01F, -.08F), new(.028F, .005F, .035F), Rubber);
    }
    Box(root, "Medical cross upright", new(.069F, .028F, .087F), new(.023F, .082F, .006F), Orange);
    Box(root, "Medical cross arm", new(.069F, .028F, .091F), new(.077F, .024F, .006F), Orange);
    // Seven points give six line pieces of a heartbeat trace.
    Vector2[] trace = { new(-.111F,.02F), new(-.091F,.02F), new(-.08F,.038F), new(-.068F,-.005F), new(-.055F,.055F), new(-.043F,.02F), new(-.018F,.02F) };
    for (int i = 1; i < trace.Length; i++) {
      // d is a segment's direction and c its midpoint; the box is centred on c, stretched to the
      // segment's length plus .003 so joints overlap, and rolled to its angle. The first pair
      // gives d (.02, 0): length .023, roll 0, centre (-.101, .02).
      Vector2 d = trace[i] - trace[i-1], c = (trace[i] + trace[i-1]) * .5F;
      // Every piece is a lamp registered in order, so the per-index phase in EquipmentMotion runs
      // the pulse along the trace.
      motion.Lamp(Box(root, "Pulse trace", new(c.x, c.y, .098F), new(d.magnitude + .003F, .005F, .003F), Green, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg).transform);
    }
    Vents(root, new(.015F, -.073F, .086F), 7, .023F);
    Scuffs(root, new(0F, .1F, .087F), .21F);
  }

  // Overtime Core styling: industrial vacuum vessel with polished orbital hardware.
  static void Core(Transform root, EquipmentMotion motion) {
    Models.Part(root, "Vacuum vessel", PrimitiveType.Sphere, Vector3.zero, new(.167F, .22F, .167F), Rubber);
    for (int pole = -1; pole <= 1; pole += 2) {
      Box(root, "Ceramic pole", new(0F, pole * .115F, 0F), new(.21F, .04F, .19F), Bone);
      Box(root, "Pole contact", new(0F, pole * .14F, 0F), new(.13F, .012F, .12F), Copper);
      Ring(root, "Induction halo", new(0F, 0F, pole * .018F), .102F, .011F, Steel, Quaternion.Euler(90F, 0F, 0F));
    }
    for (int bar = 0; bar < 4; bar++) {
      // Angles pi/4 + k*pi/2 put the bars on the diagonals; the first sits near (.067, 0, .067).
      float angle = bar * Mathf.PI * .5F + Mathf.PI * .25F;
      Box(root, "Containment cage", new(Mathf.Cos(angle) * .095F, 0F, Mathf.Sin(angle) * .095F), new(.026F, .225F, .026F), Steel);
    }
    // Both rings on the rotor are tilted differently, so spinning the rotor about its z makes them
    // tumble.
    motion.Rotor = Pivot(root, Vector3.zero);
    Ring(motion.Rotor, "Gyroscopic ring", Vector3.zero, .087F, .005F, Copper, Quaternion.Euler(30F, 25F, 0F));
    Ring(motion.Rotor, "Time field", Vector3.zero, .076F, .003F, Cyan, Quaternion.Euler(-25F, 40F, 0F));
    // This pivot is not the Rotor and never spins; its cap and base merge into the static mesh
    // while the filaments pulse.
    Transform hourglass = Pivot(root, new(0F, 0F, .09F));
    Box(hourglass, "Hourglass cap", new(0F, .064F, 0F), new(.066F, .01F, .009F), Copper);
    Box(hourglass, "Hourglass base", new(0F, -.064F, 0F), new(.066F, .01F, .009F), Copper);
    // Filaments rolled -29 and 29 degrees cross to form the hourglass.
    foreach (float angle in new[] { -29F, 29F }) motion.Lamp(Box(hourglass, "Time filament", Vector3.zero, new(.006F, .125F, .008F), Cyan, angle).transform);
    motion.Lamp(Box(root, "Lock indicator", new(.076F, .119F, .1F), new(.018F, .008F, .004F), Amber).transform);
  }

  /// <summary>
  /// Used both for the spinning rotor and for static groupings such as the hourglass.
  /// </summary>
  static Transform Pivot(Transform parent, Vector3 point) {
    Transform pivot = new GameObject("Field rotor").transform;
    pivot.gameObject.layer = parent.gameObject.layer; pivot.SetParent(parent, false); pivot.localPosition = point; return pivot;
  }
  static void Handle(Transform root, float height, float width, float z) {
    // Mounts sit at plus and minus width/2, .025 below the grip; ribs at rib*width*.13, so width
    // .23 gives ribs at 0, ±.0299 and ±.0598.
    for (int side = -1; side <= 1; side += 2) Box(root, "Handle mount", new(side*width*.5F,height-.025F,z), new(.025F,.06F,.037F), Steel);
    Box(root,"Insulated grip",new(0,height+.006F,z),new(width,.027F,.04F),Rubber);
    for (int rib = -2; rib <= 2; rib++) Box(root,"Grip rib",new(rib*width*.13F,height+.008F,z),new(.007F,.029F,.043F),Steel);
  }
  static void Bolt(Transform root, Vector3 position) { Models.Part(root, "Recessed fastener", PrimitiveType.Cylinder, position, new(.014F,.003F,.014F), Steel, Quaternion.Euler(90F,0F,0F)); Box(root,"Fastener slot",position+Vector3.forward*.004F,new(.009F,.002F,.001F),Rubber,35F); }
  /// <summary>
  /// Slots are centred on point: five slots at .021 spacing run from -.042 to .042, all rolled -18
  /// degrees.
  /// </summary>
  static void Vents(Transform root,Vector3 point,int count,float spacing){for(int i=0;i<count;i++)Box(root,"Cooling slot",point+Vector3.right*((i-(count-1)*.5F)*spacing),new(.009F,.027F,.004F),Rubber,-18F);}
  /// <summary>
  /// Five strips span -width/2 to width/2, alternately raised .004; lengths cycle width times .035,
  /// .051, .067 and rolls step 17 degrees from -30.
  /// </summary>
  static void Scuffs(Transform root,Vector3 point,float width){for(int i=0;i<5;i++)Box(root,"Exposed paint edge",point+new Vector3((i/4F-.5F)*width,i%2*.004F,0),new(width*(.035F+i%3*.016F),.002F,.002F),Steel,i*17-30);}

  // Tool-room geometry: a shared chamfered shell, scaled and rolled per part.
  static MeshRenderer Box(Transform parent, string name, Vector3 point, Vector3 size, Material material, float roll = 0F) {
    // The shell is a unit box with each outline corner cut from .5 to .36; Box scales it by size,
    // so size is the part's full extent on each axis.
    if (!meshes.TryGetValue("Chamfered shell", out Mesh shell)) {
      List<Vector3> vertices = new(); List<int> triangles = new();
      Vector2[] outline = { new(-.36F,-.5F), new(.36F,-.5F), new(.5F,-.36F), new(.5F,.36F), new(.36F,.5F), new(-.36F,.5F), new(-.5F,.36F), new(-.5F,-.36F) };
      // For each end, z -1 then 1, a fan cap inset to .88 of the outline at z ±.5 and a bevel
      // strip out to the full outline at z ±.36 are built; the two ends use opposite winding.
      foreach (float z in new[]{-1F,1F}) for (int i=0;i<8;i++){
        int v = vertices.Count; var p=outline[i]; var q=outline[(i+1)%8];
        // Every cap triangle and every bevel and wall quad gets its own vertices, so no vertex is
        // shared between faces and RecalculateNormals yields hard edges.
        vertices.Add(new(0,0,z*.5F)); vertices.Add(new(p.x*.88F,p.y*.88F,z*.5F)); vertices.Add(new(q.x*.88F,q.y*.88F,z*.5F));
        if(z>0)triangles.AddRange(new[]{v,v+1,v+2}); else triangles.AddRange(new[]{v,v+2,v+1});
        v=vertices.Count; vertices.Add(new(p.x*.88F,p.y*.88F,z*.5F)); vertices.Add(new(p.x,p.y,z*.36F)); vertices.Add(new(q.x,q.y,z*.36F)); vertices.Add(new(q.x*.88F,q.y*.88F,z*.5F));
        Quad(triangles,v,z<0);
      }
      // Side walls join the full outline between z -.36 and .36.
      for(int i=0;i<8;i++){int v=vertices.Count;var p=outline[i];var q=outline[(i+1)%8];vertices.Add(new(p.x,p.y,-.36F));vertices.Add(new(q.x,q.y,-.36F));vertices.Add(new(q.x,q.y,.36F));vertices.Add(new(p.x,p.y,.36F));Quad(triangles,v,false);}
      shell = new Mesh { name = "Chamfered tool shell" }; shell.SetVertices(vertices); shell.SetTriangles(triangles, 0); shell.RecalculateNormals(); shell.RecalculateBounds(); meshes.Add("Chamfered shell", shell);
    }
    GameObject go = new(name){layer=parent.gameObject.layer}; go.transform.SetParent(parent,false); go.transform.localPosition=point; go.transform.localScale=size; go.transform.localRotation=Quaternion.Euler(0,0,roll);
    go.AddComponent<MeshFilter>().sharedMesh=shell; MeshRenderer renderer=go.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material; return renderer;
  }
  /// <summary>
  /// Splits four consecutive vertices into two triangles; reverse flips the winding.
  /// </summary>
  static void Quad(List<int> triangles,int v,bool reverse){if(reverse)triangles.AddRange(new[]{v,v+2,v+1,v,v+3,v+2});else triangles.AddRange(new[]{v,v+1,v+2,v,v+2,v+3});}
  static void Ring(Transform root, string name, Vector3 point, float radius, float tube, Material material,
      Quaternion? rotation = null) {
    // Each radius and tube pair gets its own cached torus, keyed by their string form.
    string key = "Ring:" + radius + ":" + tube;
    if (!meshes.TryGetValue(key, out Mesh ring)) {
      Vector3[] vertices = new Vector3[32 * 6]; var triangles = new List<int>();
      // 32 steps around the ring and 6 around the tube; the ring lies in local xy with its axis
      // along z, so an unrotated ring faces forward.
      for (int a = 0; a < 32; a++) for (int b = 0; b < 6; b++) {
        float A = a * Mathf.PI * 2F / 32, B = b * Mathf.PI * 2F / 6; float r = radius + Mathf.Cos(B) * tube;
        vertices[a*6+b] = new(Mathf.Cos(A)*r, Mathf.Sin(A)*r, Mathf.Sin(B)*tube);
        // Each vertex joins the next ring step, wrapping 31 to 0, and the next tube step, wrapping
        // 5 to 0, as two triangles; shared vertices give smooth normals.
        int i=a*6+b,n=((a+1)%32)*6,m=(b+1)%6; triangles.AddRange(new[]{i,n+b,n+m,i,n+m,a*6+m});
      }
      ring = new Mesh{name="Machined induction ring"}; ring.vertices=vertices; ring.triangles=triangles.ToArray(); ring.RecalculateNormals(); ring.RecalculateBounds(); meshes.Add(key,ring);
    }
    // Ring returns nothing, so no ring can be a lamp or counter piece; outside a rotor every ring
    // is merged.
    GameObject go = new(name){layer=root.gameObject.layer}; go.transform.SetParent(root,false); go.transform.localPosition=point; go.transform.localRotation=rotation??Quaternion.identity;
    go.AddComponent<MeshFilter>().sharedMesh=ring; go.AddComponent<MeshRenderer>().sharedMaterial=material;
  }

  /// <summary>
  /// Shared by every Build for the process's lifetime and never cleared here; holds the shell, the
  /// rings and the merged meshes under distinct keys.
  /// </summary>
  static readonly Dictionary<string, Mesh> meshes = new();
}
/// <summary>
/// Attached to the model's parent by Build; serialized fields let Unity copies keep the rotor,
/// counter and lamp references.
/// </summary>
internal sealed class EquipmentMotion : MonoBehaviour {
  [SerializeField] internal Transform Rotor;
  [SerializeField] internal VaultDisplay Counter;
  /// <summary>
  /// lampSizes runs parallel to lamps, holding each lamp's scale at registration; Lamp grows both
  /// lists together.
  /// </summary>
  [SerializeField] private List<Transform> lamps = new(); [SerializeField] private List<Vector3> lampSizes = new();
  internal void Lamp(Transform lamp){lamps.Add(lamp);lampSizes.Add(lamp.localScale);}
  internal bool IsLamp(Transform target)=>lamps.Contains(target);
  /// <summary>
  /// Angles and scales derive directly from unscaled time rather than per-frame steps, so motion
  /// continues at time scale zero and never drifts.
  /// </summary>
  void LateUpdate() { float t=Time.unscaledTime;
    if(Rotor)Rotor.localRotation=Quaternion.Euler(0F,0F,t*24F);
    // Scale swings between .76 and 1.00 of the registered size with a period near 2.1 seconds;
    // each lamp lags the previous by .65 radians, and destroyed lamps are skipped.
    for(int i=0;i<lamps.Count;i++)if(lamps[i])lamps[i].localScale=lampSizes[i]*(.88F+.12F*Mathf.Sin(t*3F-i*.65F));
  }
}
