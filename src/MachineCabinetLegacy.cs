/*
 * Builds a prize-wheel cabinet out of primitive parts, keeps handles to the pieces that move or
 * change look, and updates their appearance from the machine's flags. The constructor lays out the
 * static body, a wheel with one sector per entry in Fields, the token panel, the lever and the
 * prize hatch. It then merges same-material renderers with Batch, leaving recolored, toggled or
 * rotated parts as separate objects. Winner maps a draw result to a wheel index, and State swaps
 * lamp materials, lights one rim and keeps the pictograms upright. Dispose frees the meshes Batch
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nagrodomad
{
    internal sealed class MachineCabinet: IDisposable
    {
        /// <summary>
        /// Wheel field values: a positive value is a cash multiplier, 0 is a mystery parcel and a
        /// negative value is the unique gold prize. The length sets the sector count (eight, 45°
        /// apart) and sizes every per-field array below. Field 0 sits at the top under the pointer
        /// while the drum's rotation is zero.
        /// </summary>
        internal static readonly int[] Fields = { 1, 0, 2, 1, -1, 4, 1, 2 };
        /// <summary>
        /// Returns the standard finish, with emission set to color × intensity only when the shader
        /// exposes _EmissiveColor.
        /// </summary>
        private static Material Glow(string name, Color color, float intensity = 2.5f)
        { var m = Models.Finish(name, color, 0f); if(m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", color * intensity); return m; }

        /// <summary>
        /// Units are root-local. The body spans Center ± Width/2, which is x -1.5 to 0.55. WheelX
        /// and WheelY are the axle position.
        /// </summary>
        internal const float Center = -0.475f, Height = 2.9f, Width = 2.05f, WheelX = -0.63f, WheelY = 1.55f;
        /// <summary>
        /// The root batch skips these subtrees, and Hatch and Lever are only batched within
        /// themselves, so their combined meshes still follow them when they move.
        /// </summary>
        internal readonly Transform Drum, Hatch, Lever, Coin;
        internal readonly TextMesh Screen;
        /// <summary>
        /// State swaps these materials, so Batch always excludes them by reference.
        /// </summary>
        private readonly MeshRenderer statusLamp, marquee;
        private readonly Material trim, light, goldLight, idleLamp;
        /// <summary>
        /// Tracks which multiplier label set is visible. It starts false to match the constructor
        /// hiding the doubled labels.
        /// </summary>
        private bool superLabels;
        /// <summary>
        /// These arrays are indexed like Fields. The multiplier entries stay null for non-cash
        /// fields, which State checks before toggling them.
        /// </summary>
        private readonly Transform[] symbols = new Transform[Fields.Length];
        private readonly GameObject[] normalMultipliers = new GameObject[Fields.Length], superMultipliers = new GameObject[Fields.Length];
        private readonly MeshRenderer[] rims = new MeshRenderer[Fields.Length];
        /// <summary>
        /// Built once by Polygon and shared by every cabinet instance.
        /// </summary>
        private static Mesh star, triangle;
        /// <summary>
        /// Meshes created by Batch and owned by this instance until Dispose.
        /// </summary>
        private readonly List<Mesh> combinedMeshes = new List<Mesh>();

        internal MachineCabinet(Transform root)
        {
            var iron = Models.Finish("Machine enamel", new Color(.30f,.33f,.29f), .35f);
            var ivory = Models.Finish("Machine ivory", new Color(.71f,.68f,.54f), .35f);
            var steel = Models.Finish("Machine steel", new Color(.14f,.16f,.15f), .75f);
            var recess = Models.Finish("Machine recess", new Color(.018f,.023f,.021f), .1f);
            var grip = Models.Finish("Machine red grip", new Color(.44f,.075f,.035f), .35f);
            trim = Models.Finish("Machine bronze", new Color(.52f,.38f,.19f), .65f);
            light = Glow("Machine ready light", new Color(.45f,.80f,.59f), .8f);
            goldLight = Glow("Machine result light", new Color(1f,.64f,.12f), 1.2f);
            idleLamp = Models.Finish("Machine inactive lamp", new Color(.08f,.13f,.1f), .35f);
            var inkIvory = PrizeSymbols.Ink("Pictogram ivory", new Color(.93f,.92f,.77f));
            var inkDark = PrizeSymbols.Ink("Pictogram charcoal", new Color(.025f,.031f,.025f));
            var cashOne = PrizeSymbols.Ink("Cash sector", new Color(.075f,.17f,.12f));
            var cashTwo = PrizeSymbols.Ink("Cash sector alternate", new Color(.10f,.21f,.15f));
            var mystery = PrizeSymbols.Ink("Mystery sector", new Color(.19f,.17f,.13f));
            var goldInk = PrizeSymbols.Ink("Unique gold sector", new Color(.88f,.57f,.12f));

            Box(root, "Foundation", new Vector3(Center, .1f, -.02f), new Vector3(Width, .2f, .96f), steel);
            Box(root, "Cabinet body", new Vector3(Center, 1.45f, -.06f), new Vector3(Width, 2.66f, .84f), iron);
            Box(root, "Canopy", new Vector3(Center, 2.81f, -.02f), new Vector3(Width, .18f, .96f), steel);
            Box(root, "Front inset", new Vector3(Center, 1.68f, .385f), new Vector3(1.93f, 2.17f, .09f), recess);
            foreach(var x in new[]{.49f,-1.44f})
            {
                Box(root, "Folded upright", new Vector3(x,1.43f,.43f), new Vector3(.085f,2.63f,.10f), ivory);
                for(var s=0;s<4;++s)Disc(root,"Fastener",new Vector3(x,.3f+s*.78f,.492f),.025f,.014f,steel);
            }

            Box(root, "Marquee frame", new Vector3(Center, 2.655f, .46f), new Vector3(1.84f, .29f, .10f), trim);
            Box(root, "Marquee glass", new Vector3(Center, 2.655f, .516f), new Vector3(1.75f, .215f, .025f), recess);
            Models.Text(root,"Brand","PRIZE-O-MATIC",new Vector3(Center,2.66f,.535f),.043f,new Color(1f,.91f,.66f));
            marquee=Box(root,"Marquee lamp",new Vector3(Center,2.855f,.48f),new Vector3(1.72f,.025f,.02f),light);

            Box(root, "Display bezel", new Vector3(WheelX, 2.385f, .48f), new Vector3(1.48f, .18f, .055f), steel);
            Box(root, "Display glass", new Vector3(WheelX, 2.385f, .514f), new Vector3(1.39f, .125f, .025f), recess);
            Screen = Models.Text(root, "Screen", "INSERT TOKEN", new Vector3(WheelX, 2.385f, .535f), .032f, new Color(.70f,.96f,.76f));

            Box(root, "Wheel well frame", new Vector3(WheelX, WheelY, .465f), new Vector3(1.49f, 1.5f, .085f), steel);
            Box(root, "Wheel well", new Vector3(WheelX, WheelY, .508f), new Vector3(1.43f, 1.44f, .018f), recess);
            var axle=new Vector3(WheelX, WheelY, .54f);
            Disc(root,"Recessed wheel bed",axle,1.31f,.012f,recess);
            // Everything on the wheel is parented under Drum, so rotating Drum spins all the
            // fields together.
            Drum = Pivot(root, "Prize wheel", axle + Vector3.forward*.015f);
            Disc(Drum,"Wheel backing",Vector3.zero,1.225f,.007f,steel);
            for(var i = 0; i<Fields.Length; ++i)
            {
                // For example, field 3 gets angle 135. Its slot is rotated by -135° and its icon
                // by +135°, so the pictogram starts upright.
                var angle = i*360f/Fields.Length;
                var slot = Pivot(Drum, "Prize field " + i, Vector3.forward * .008f);
                slot.localRotation = Quaternion.Euler(0,0,-angle);
                // Cash sectors alternate two shades by index parity, and mystery and gold sectors
                // get their own inks.
                PrizeSymbols.Sector(slot, "Prize face", .100f, .608f, Fields[i] < 0 ? goldInk : Fields[i] == 0 ? mystery : i%2 == 0 ? cashOne : cashTwo, 43f);
                // Each rim is kept as its own renderer because State recolors the rims
                // individually. It is nudged forward so it sits in front of the face.
                rims[i]=PrizeSymbols.Sector(slot,"Prize rim",.594f,.608f,trim,43f);
                rims[i].transform.localPosition=Vector3.forward*.002f;

                var icon = Pivot(slot, "Prize pictogram", new Vector3(0,.420f,.009f));
                icon.localScale = Vector3.one * .85f;
                icon.localRotation = Quaternion.Euler(0,0,angle);
                symbols[i] = icon;
                // Cash fields get a banknote pictogram plus two labels at the same spot: the face
                // value and the doubled value for super mode. Only one of the two is active at a
                // time.
                if(Fields[i] > 0)
                {
                    Box(icon,"Banknote bundle",new Vector3(.080f,-.010f,0),new Vector3(.154f,.088f,.004f),inkIvory);
                    Box(icon,"Banknote",new Vector3(.091f,.009f,.005f),new Vector3(.154f,.088f,.004f),inkIvory);
                    Box(icon,"Banknote ink",new Vector3(.091f,.009f,.008f),new Vector3(.128f,.063f,.003f),cashOne);
                    Disc(icon,"Banknote seal",new Vector3(.091f,.009f,.011f),.043f,.002f,inkIvory);
                    var x1=Pivot(icon,"Multiplier x"+Fields[i],new Vector3(-.091f,0,.004f));
                    PrizeSymbols.Multiplier(x1,Fields[i],inkIvory);
                    normalMultipliers[i]=x1.gameObject;
                    var x2=Pivot(icon,"Multiplier x"+Fields[i]*2,new Vector3(-.091f,0,.004f));
                    PrizeSymbols.Multiplier(x2,Fields[i]*2,inkIvory);
                    superMultipliers[i]=x2.gameObject;
                    // Each label is merged within itself, so toggling its GameObject hides the
                    // whole label. x2 is batched before it is deactivated because
                    // GetComponentsInChildren skips inactive objects by default.
                    Batch(x1,_ => true);Batch(x2,_ => true);x2.gameObject.SetActive(false);
                }
                else if(Fields[i] == 0)
                {
                    Box(icon,"Mystery box",new Vector3(0,0,.004f),new Vector3(.18f,.155f,.008f),inkIvory);
                    Box(icon,"Parcel lid",new Vector3(0,.064f,.011f),new Vector3(.197f,.02f,.006f),ivory);
                    var q=Pivot(icon,"Mystery symbol",new Vector3(0,-.003f,.020f));
                    q.localScale=Vector3.one*.8f;
                    PrizeSymbols.Question(q,inkDark);
                }
                else
                {
                    // Ten rim points alternate between the full radius and .048/.108 of it, which
                    // gives a five-pointed star.
                    Polygon(icon, "Unique star", ref star, 10, new Vector3(0, 0, .008f), .108f, .048f, inkDark);
                }
                // Multipliers are batched first. For cash fields, renderers under either
                // multiplier group are left out here so label toggling keeps working.
                Batch(icon,r => !r.transform.IsChildOf(normalMultipliers[i]?normalMultipliers[i].transform:icon) && !r.transform.IsChildOf(superMultipliers[i]?superMultipliers[i].transform:icon));
            }
            PrizeSymbols.Sector(root,"Recess lip",.615f,.672f,trim,360f).transform.localPosition=new Vector3(WheelX,WheelY,.595f);
            var hub = Pivot(root, "Wheel hub", axle + Vector3.forward*.044f);
            Disc(hub,"Hub collar",Vector3.zero,.215f,.014f,trim);
            Disc(hub,"Hub cap",Vector3.forward*.012f,.166f,.025f,steel);
            // The pointer sits above the wheel (y 2.21 against a wheel center of 1.55). The 180°
            // turn flips the triangle's top vertex to point down at the wheel.
            var pointer=Polygon(root,"Selection arrow",ref triangle,3,new Vector3(WheelX,2.21f,.612f),.063f,.063f,goldLight);
            pointer.transform.localRotation=Quaternion.Euler(0,0,180);

            Box(root, "Token control panel", new Vector3(.267f,1.79f,.475f), new Vector3(.24f,1.02f,.075f), steel);
            Box(root, "Coin slot surround", new Vector3(.267f,2.065f,.53f), new Vector3(.105f,.22f,.035f), trim);
            Box(root, "Coin aperture", new Vector3(.267f,2.065f,.554f), new Vector3(.026f,.175f,.018f), recess);
            statusLamp = Disc(root, "Ready lamp", new Vector3(.267f,1.87f,.53f), .065f, .014f, idleLamp);
            Models.Text(root, "Token key", "[E]", new Vector3(.267f,1.70f,.535f), .024f, new Color(.90f,.86f,.69f));
            Coin = Pivot(root, "Inserted coin", new Vector3(.267f,2.065f,.76f));
            Models.Part(Coin,"Token",PrimitiveType.Cylinder,Vector3.zero,new Vector3(.12f,.009f,.12f),trim,Quaternion.Euler(90,0,90));
            Coin.gameObject.SetActive(false);

            Lever = Pivot(root,"Lever",new Vector3(.55f,1.41f,.24f));
            // The bearing is parented to root, not Lever, so it stays still while the lever
            // pivots.
            Models.Part(root,"Lever bearing",PrimitiveType.Cylinder,new Vector3(.52f,1.41f,.24f),new Vector3(.19f,.085f,.19f),trim,Quaternion.Euler(0,0,90));
            var leverArm = new Vector3(0,.43f,.22f);
            // Unity's cylinder primitive is 2 units tall, so a Y scale of half the arm length
            // (about 0.24 of 0.48) spans the whole arm. The cylinder is centered at the arm's
            // midpoint and aligned along it, and the grip sits at the tip.
            Models.Part(Lever,"Lever arm",PrimitiveType.Cylinder,leverArm*.5f,new Vector3(.043f,leverArm.magnitude*.5f,.043f),steel,Quaternion.FromToRotation(Vector3.up,leverArm));
            Models.Part(Lever,"Lever grip",PrimitiveType.Sphere,leverArm,Vector3.one*.16f,grip);

            Box(root, "Prize surround", new Vector3(Center,.44f,.46f), new Vector3(1.74f,.48f,.075f), trim);
            Box(root, "Prize well", new Vector3(Center,.43f,.505f), new Vector3(1.6f,.35f,.035f), recess);
            // The pivot lies near the plate's bottom edge, since the plate's center is .165 above
            // it. Rotating Hatch therefore swings the plate like a hinged flap.
            Hatch = Pivot(root, "Prize hatch", new Vector3(Center,.265f,.54f));
            Box(Hatch, "Hatch plate", new Vector3(0,.165f,0), new Vector3(1.56f,.32f,.035f), iron);
            Models.Text(Hatch, "Hatch marking", "COLLECT", new Vector3(0,.165f,.026f), .030f, new Color(.83f,.81f,.65f));
            Box(root, "Reward shelf", new Vector3(Center,.24f,.67f), new Vector3(1.72f,.06f,.55f), steel);
            foreach(var x in new[]{-1.315f,.365f})Box(root,"Tray side",new Vector3(x,.30f,.67f),new Vector3(.045f,.12f,.55f),trim);
            for(var s=0;s<6;++s)Box(root,"Side vent",new Vector3(-1.507f,.8f+s*.085f,-.04f),new Vector3(.018f,.025f,.48f),recess);

            // Batching runs last, once every part exists. Root excludes the moving subtrees. The
            // drum keeps rims (recolored) and pictograms (rotated in State) separate.
            Batch(root,r => !r.transform.IsChildOf(Drum) && !r.transform.IsChildOf(Hatch) && !r.transform.IsChildOf(Lever) && !r.transform.IsChildOf(Coin));
            Batch(Drum,r => !rims.Contains(r) && !symbols.Any(s => r.transform.IsChildOf(s)));
            Batch(Hatch,_ => true);
            Batch(Lever,_ => true);
        }

        /// <summary>
        /// Returns the index of a wheel field matching the draw. Unique prizes map to -1 and
        /// company items to 0. Cash multipliers are halved for super tokens because the doubled
        /// labels show twice the field value. For example, multiplier 4 with a super token gives
        /// field 2, which matches indices {2,7}; Token 5 gives 5 % 2 = 1, so the result is index 7.
        /// </summary>
        internal static int Winner(DrawRecord draw)
        {
            int field = draw.Prize.Kind == PrizeKind.Unique ? -1
                : draw.Prize.Kind == PrizeKind.CompanyItem ? 0
                    : draw.Prize.Multiplier / (draw.TokenKind == GearKind.SuperToken ? 2 : 1);
            var matches = Enumerable.Range(0,Fields.Length).Where(i => Fields[i] == field).ToArray();
            // Token picks among equal fields, so the same draw always lands on the same sector. If
            // no field matches (for example multiplier 3), the result is index 0.
            return matches.Length>0 ? matches[draw.Token%matches.Length] : 0;
        }

        internal void State(bool super, bool ready, bool spinning, bool reveal, int winner, double now)
        {
            // Labels are swapped only when super changes, and the null check skips non-cash
            // fields.
            if(superLabels != super){superLabels=super;for(var i=0;i<Fields.Length;++i)if(normalMultipliers[i]){normalMultipliers[i].SetActive(!super);superMultipliers[i].SetActive(super);}}
            marquee.sharedMaterial=super ? goldLight : light;
            statusLamp.sharedMaterial=ready ? light : spinning ? goldLight : idleLamp;
            // On reveal the winner's rim is lit. While spinning, the lit rim steps 14 times per
            // second, so now = 2.3 gives 32 % 8 = 0. Otherwise -1 lights none.
            int activeRim = reveal ? winner : spinning ? (int)(now*14) % Fields.Length : -1;
            // Each icon is set to its slot angle minus the drum's z rotation. This cancels the
            // slot's -angle and the drum spin, so the pictograms stay upright.
            for(var i=0;i<rims.Length;++i){rims[i].sharedMaterial=i==activeRim ? goldLight : trim;symbols[i].localRotation=Quaternion.Euler(0,0,i*360f/Fields.Length - Drum.localEulerAngles.z);}
        }

        /// <summary>
        /// Merges the meshes of renderers under parent that share a material into one child object
        /// per material. Text, marquee, status lamp and anything the filter rejects are left alone.
        /// </summary>
        private void Batch(Transform parent, Func<MeshRenderer, bool> include)
        {
            // ToArray snapshots the candidates, so the renderers this call adds are never
            // regrouped.
            foreach(var g in parent.GetComponentsInChildren<MeshRenderer>().Where(r => !r.GetComponent<TextMesh>() && r != marquee && r != statusLamp && include(r)).ToArray().GroupBy(r => r.sharedMaterial))
            {
                // A single renderer gains nothing from merging, so it stays as is.
                if(g.Count()<2)continue;
                var mesh=new Mesh{name="Nagrodomad "+parent.name+" "+g.Key.name};
                // Vertices are moved into parent space. The new pivot sits at the parent's origin
                // with identity rotation and scale, so the parts render where they were, as one
                // submesh with one material.
                mesh.CombineMeshes(g.Select(r => new CombineInstance{mesh=r.GetComponent<MeshFilter>().sharedMesh, transform=parent.worldToLocalMatrix*r.transform.localToWorldMatrix}).ToArray(),true,true);
                combinedMeshes.Add(mesh);

                var pivot=Pivot(parent,mesh.name,Vector3.zero); var filter=pivot.gameObject.AddComponent<MeshFilter>(); filter.sharedMesh=mesh; var renderer=pivot.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial=g.Key;
                // Only the filter and renderer are removed, and the GameObjects remain.
                // DestroyImmediate is used because Destroy is deferred, and later Batch calls
                // would otherwise still find these renderers.
                foreach(var r in g){UnityEngine.Object.DestroyImmediate(r.GetComponent<MeshFilter>());UnityEngine.Object.DestroyImmediate(r);}
            }
        }

        public void Dispose()
        {
            // Only Batch's meshes are listed here. The shared static polygon meshes are not.
            foreach(var mesh in combinedMeshes) if(mesh) UnityEngine.Object.Destroy(mesh);
            combinedMeshes.Clear();
        }

        private static Transform Pivot(Transform parent, string name, Vector3 position)
        { var t=new GameObject(name).transform; t.SetParent(parent,false); t.localPosition=position; return t; }
        private static MeshRenderer Box(Transform parent,string name,Vector3 position,Vector3 scale,Material material)
        { return Models.Part(parent,name,PrimitiveType.Cube,position,scale,material,null); }
        private static MeshRenderer Disc(Transform parent,string name,Vector3 position,float diameter,float depth,Material material)
        { return Models.Part(parent,name,PrimitiveType.Cylinder,position,new Vector3(diameter,depth*.5f,diameter),material,Quaternion.Euler(90,0,0)); }
        private static MeshRenderer Polygon(Transform parent, string name, ref Mesh mesh, int count, Vector3 position, float radius, float inner, Material material)
        {
            // The mesh is built once as a fan: vertex 0 is the center and the rim vertices lie on
            // a unit circle starting at the top. Each triangle is (0, next, current), and the
            // modulo wraps the last triangle back to vertex 1. Because the mesh is cached through
            // ref, the first call's name and inner ratio hold for later calls.
            if(!mesh){var vertices=new Vector3[count+1];var triangles=new int[count*3];for(var i=0;i<count;++i){var a=i*Mathf.PI*2/count;var f=count==10 && i%2==1 ? inner/radius : 1f;vertices[i+1]=new Vector3(Mathf.Sin(a)*f,Mathf.Cos(a)*f,0);triangles[i*3]=0;triangles[i*3+1]=(i+1)%count+1;triangles[i*3+2]=i+1;}mesh=new Mesh{name=name,vertices=vertices,triangles=triangles};mesh.RecalculateNormals();mesh.RecalculateBounds();}
            // The unit mesh is sized through localScale = radius, and shadow casting is turned
            // off.
            var t=Pivot(parent,name,position); t.localScale=Vector3.one*radius; t.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var r=t.gameObject.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;return r;
        }
    }
}
