/*
 * Builds the wheel's visuals from simple geometry: unlit colored materials, ring-sector meshes for
 * the wheel's slices, and prize symbols made of thin cube bars. Sector meshes are cached by their
 * dimensions in a static dictionary and shared by every renderer that asks for the same shape.
 * Multiplier and Question lay out bars in 2D coordinates and pass each one to Bar, which places it
 * through Models.Part.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nagrodomad {
    internal static class PrizeSymbols {
        /// <summary>
        /// Keyed by inner, outer and span, and never cleared, so each distinct sector shape is
        /// built once and then reused.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        internal static Material Ink(string name, Color color) {
            // Switches to an unlit shader when one is found, trying the HDRP shader first; if
            // neither exists, the material keeps the shader it came with.
            Material m = Models.Finish(name, color, 0); Shader s = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
            if (s) m.shader = s;
            // The color is written under each of these property names that the shader has, since
            // different shaders name it differently.
            foreach (string p in new[] { "_UnlitColor", "_BaseColor", "_Color" }) if (m.HasProperty(p)) m.SetColor(p, color);
            return m;
        }
        internal static MeshRenderer Sector(Transform parent, string name, float inner, float outer, Material material, float span = 43) {
            string key = inner + ":" + outer + ":" + span; Mesh mesh;
            if (!meshes.TryGetValue(key, out mesh)) {
                // A full ring gets 96 steps for a smooth circle and a slice gets 14. Each step
                // adds an inner and an outer vertex and two triangles, so the default 43° span
                // gives 30 vertices and 84 indices.
                int steps = span >= 360 ? 96 : 14; var v = new Vector3[(steps + 1) * 2]; var t = new int[steps * 6];
                // Using sine for x and cosine for y centers the arc on +Y, running from -span/2 to
                // +span/2.
                for (int i = 0; i <= steps; i++) { float a = Mathf.Lerp(-span * .5f, span * .5f, i / (float)steps) * Mathf.Deg2Rad; Vector3 d = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0); v[i * 2] = d * inner; v[i * 2 + 1] = d * outer; if (i != steps) { int q = i * 2, w = i * 6; t[w] = q; t[w + 1] = q + 3; t[w + 2] = q + 1; t[w + 3] = q; t[w + 4] = q + 2; t[w + 5] = q + 3; } }
                mesh = new Mesh { name = "Prize wheel sector " + key, vertices = v, triangles = t }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(key, mesh);
            }
            // The mesh and material are assigned as shared assets, so editing either one changes
            // every slice that uses it.
            var o = new GameObject(name); o.transform.SetParent(parent, false); o.AddComponent<MeshFilter>().sharedMesh = mesh; var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = material; return r;
        }
        internal static void Multiplier(Transform parent, int value, Material ink) {
            // Two bars crossed at 45 and -45 degrees form the multiplication sign beside the
            // digit.
            Bar(parent, "Multiply", new Vector3(-.042f, 0, 0), new Vector2(.06f, .014f), 45, ink); Bar(parent, "Multiply", new Vector3(-.042f, 0, 0), new Vector2(.06f, .014f), -45, ink);
            if (value == 1) { Bar(parent, "One stem", new Vector2(.04f, 0), new Vector2(.022f, .13f), 0, ink); Bar(parent, "One cap", new Vector2(.023f, .049f), new Vector2(.043f, .018f), 45, ink); Bar(parent, "One foot", new Vector2(.034f, -.062f), new Vector2(.068f, .018f), 0, ink); return; }
            // Bit i of the mask lights segment p[i]; indexes 0, 3 and 6 are horizontal bars and
            // the rest are vertical. Values other than 1, 2 and 4 fall back to all seven segments,
            // which draws an 8.
            int mask = value == 2 ? 91 : value == 4 ? 102 : 127; var p = new[] { new Vector2(.035f, .062f), new Vector2(.069f, .032f), new Vector2(.069f, -.032f), new Vector2(.035f, -.062f), new Vector2(.001f, -.032f), new Vector2(.001f, .032f), new Vector2(.035f, 0) };
            for (int i = 0; i < 7; i++) if ((mask & (1 << i)) != 0) Bar(parent, "Digit segment", p[i], new Vector2(i == 0 || i == 3 || i == 6 ? .057f : .018f, i == 0 || i == 3 || i == 6 ? .018f : .054f), 0, ink);
        }
        internal static void Question(Transform parent, Material ink) {
            var p = new[] { new Vector2(-.045f, .035f), new Vector2(-.045f, .055f), new Vector2(-.026f, .075f), new Vector2(.025f, .075f), new Vector2(.048f, .052f), new Vector2(.048f, .022f), new Vector2(.005f, -.014f), new Vector2(.005f, -.04f) };
            // Each bar spans two consecutive points, lengthened by .008 so neighboring bars
            // overlap at the joints, and is rotated to match that segment's direction.
            for (int i = 1; i < p.Length; i++) { Vector2 d = p[i] - p[i - 1]; Bar(parent, "Question mark", (p[i] + p[i - 1]) * .5f, new Vector2(d.magnitude + .008f, .019f), Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, ink); }
            Bar(parent, "Question dot", new Vector2(.005f, -.075f), new Vector2(.022f, .022f), 0, ink);
        }
        /// <summary>
        /// Negating x and the angle together mirrors every bar across the vertical axis and keeps
        /// each shape intact; the depth is a fixed .003.
        /// </summary>
        static void Bar(Transform parent, string name, Vector3 point, Vector2 size, float angle, Material material) { Models.Part(parent, name, PrimitiveType.Cube, new Vector3(-point.x, point.y, point.z), new Vector3(size.x, size.y, .003f), material, Quaternion.Euler(0, 0, -angle)); }
    }
}
