/*
 * Holds the prize wheel's payout and seeded roll rules and builds its visuals in Unity. Roll draws
 * the outcome and then the item or unique from one generator, so a seed fixes the whole prize.
 * PrizeSymbols caches one mesh per sector size and draws digits and a question mark from thin cube
 * bars placed through Bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nagrodomad
{
    public static class Rules
    {
        public static readonly string[] CompanyNames={"Return Receipt","Cargo Tape","Shrink Gum","Scrap Drum","Mutagen Slime","Ultra Shrink Gum","Fireball Wand","Power Bean"};
        public static readonly string[] GearNames={"Reward Token","Super Token","Gravity Vault","Freight Rift","Last Shift Kit","Overtime Core"};

        /// <summary>
        /// Wallet pays 3% of the quota within 10..60 and credits pay 15% within 50..500. Quota 2500
        /// gives 75, cut to 60, or 375; quota 200 gives 6 and 30, raised to 10 and 50.
        /// </summary>
        public static int BaseMoney(int quota,bool wallet)=>wallet?Math.Max(10,Math.Min(60,(int)Math.Round(quota*.03,MidpointRounding.AwayFromZero))):
            Math.Max(50,Math.Min(500,(int)Math.Round(quota*.15,MidpointRounding.AwayFromZero)));

        private static int Weighted(System.Random rng,int[] weights)
        {
            // Example: weights 50, 20, 5, 15, 10 with n 40 go negative at the first step, so index
            // 0 wins. Empty or all-zero weights reach the throw, and a negative total makes Next
            // throw.
            int n=rng.Next(weights.Sum());
            for(int i=0;i<weights.Length;i++)if((n-=weights[i])<0)return i;
            throw new InvalidOperationException("Invalid prize weights.");
        }

        public static Prize Roll(int seed,bool super,ref int bag)
        {
            var rng=new System.Random(seed);
            int top=Weighted(rng,super?new[]{15,25,20,15,25}:new[]{50,20,5,15,10});
            // Money pays 1, 2 or 4 times, doubled for super tokens, so top 2 on a super token
            // gives 8.
            if(top<3)return new Prize{Kind=PrizeKind.Money,Multiplier=(1<<top)*(super?2:1)};
            if(top==3)return new Prize{Kind=PrizeKind.CompanyItem,Index=Weighted(rng,super?new[]{15,10,5,5,10,15,20,20}:new[]{25,20,15,15,10,7,5,3}),Multiplier=super?4:2};
            if(bag==0)bag=15;
            // The copy is needed because a ref parameter cannot be captured by the lambda.
            // Example: bag 6 leaves bits 1 and 2, and choosing 2 leaves bag 2 and gives index 4.
            int currentBag=bag;
            var remaining=Enumerable.Range(0,4).Where(i=>(currentBag&(1<<i))!=0).ToArray();
            int chosen=remaining[rng.Next(remaining.Length)];
            bag&=~(1<<chosen);
            return new Prize{Kind=PrizeKind.Unique,Index=chosen+2};
        }
    }

    internal static class PrizeSymbols
    {
        /// <summary>
        /// Sectors with the same inner, outer and span share one mesh, so changing that mesh
        /// changes them all.
        /// </summary>
        static readonly Dictionary<string,Mesh> meshes=new Dictionary<string,Mesh>();

        internal static Material Ink(string name,Color color)
        {
            var material=Models.Finish(name,color,0);
            // If neither shader is found, the material keeps its own shader, and the color is
            // written to every color property it has.
            var shader=Shader.Find("HDRP/Unlit")??Shader.Find("Unlit/Color");
            if(shader)material.shader=shader;
            foreach(var p in new[]{"_UnlitColor","_BaseColor","_Color"})if(material.HasProperty(p))material.SetColor(p,color);
            return material;
        }

        internal static MeshRenderer Sector(Transform parent,string name,float inner,float outer,Material material,float span=43f)
        {
            string key=inner+":"+outer+":"+span;
            if(!meshes.TryGetValue(key,out var mesh))
            {
                int steps=span>=360?96:14;
                var v=new Vector3[(steps+1)*2];var t=new int[steps*6];
                for(int i=0;i<=steps;i++)
                {
                    // Angles run from -span/2 to +span/2 with x as sine and y as cosine, so each
                    // sector is centered on +Y. Each step adds an inner and an outer vertex.
                    float degrees=Mathf.Lerp(-span*.5f,span*.5f,i/(float)steps)*Mathf.Deg2Rad;
                    var p=new Vector3(Mathf.Sin(degrees),Mathf.Cos(degrees),0);
                    v[i*2]=p*inner;v[i*2+1]=p*outer;
                    if(i!=steps){int b=i*2,o=i*6;t[o]=b;t[o+1]=b+3;t[o+2]=b+1;t[o+3]=b;t[o+4]=b+2;t[o+5]=b+3;}
                }
                mesh=new Mesh{name="Prize wheel sector "+key,vertices=v,triangles=t};
                mesh.RecalculateNormals();mesh.RecalculateBounds();meshes.Add(key,mesh);
            }
            var g=new GameObject(name);g.transform.SetParent(parent,false);g.AddComponent<MeshFilter>().sharedMesh=mesh;
            var renderer=g.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;return renderer;
        }

        internal static void Multiplier(Transform parent,int value,Material ink)
        {
            Bar(parent,"Multiply",new Vector3(-.042f,0,0),new Vector2(.06f,.014f),45,ink);
            Bar(parent,"Multiply",new Vector3(-.042f,0,0),new Vector2(.06f,.014f),-45,ink);

            if(value==1)
            {
                Bar(parent,"One stem",new Vector2(.040f,0),new Vector2(.022f,.130f),0,ink);
                Bar(parent,"One cap",new Vector2(.023f,.049f),new Vector2(.043f,.018f),45,ink);
                Bar(parent,"One foot",new Vector2(.034f,-.062f),new Vector2(.068f,.018f),0,ink);
                return;
            }

            // Bit i draws the bar at points[i], with bars 0, 3 and 6 horizontal. Any value other
            // than 1, 2 or 4 sets all seven bits.
            int mask=value switch{4=>0x66,2=>0x5B,1=>0x06,_=>0x7F};
            var points=new[]{new Vector2(.035f,.062f),new Vector2(.069f,.032f),new Vector2(.069f,-.032f),new Vector2(.035f,-.062f),new Vector2(.001f,-.032f),new Vector2(.001f,.032f),new Vector2(.035f,0)};
            for(int i=0;i<7;i++)
                if((mask&(1<<i))!=0)Bar(parent,"Digit segment",points[i],i==0||i==3||i==6?new Vector2(.057f,.018f):new Vector2(.018f,.054f),0,ink);
        }

        internal static void Question(Transform parent,Material ink)
        {
            var points=new[]{new Vector2(-.045f,.035f),new Vector2(-.045f,.055f),new Vector2(-.026f,.075f),new Vector2(.025f,.075f),new Vector2(.048f,.052f),new Vector2(.048f,.022f),new Vector2(.005f,-.014f),new Vector2(.005f,-.040f)};
            for(int i=1;i<points.Length;i++)
            {
                var d=points[i]-points[i-1];
                // Each bar spans two neighbouring points at their angle, and the extra .008 lets
                // neighbours overlap at the joins.
                Bar(parent,"Question mark",(points[i]+points[i-1])*.5f,new Vector2(d.magnitude+.008f,.019f),Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg,ink);
            }
            Bar(parent,"Question dot",new Vector2(.005f,-.075f),new Vector2(.022f,.022f),0,ink);
        }

        static void Bar(Transform parent,string name,Vector3 point,Vector2 size,float angle,Material material)
        {
            // Negating x and the angle mirrors each symbol left to right. Bars are .003 deep.
            Models.Part(parent,name,PrimitiveType.Cube,new Vector3(-point.x,point.y,point.z),
                new Vector3(size.x,size.y,.003f),material,Quaternion.Euler(0,0,-angle));
        }
    }
}
