using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CompanyRnD;

// Lidar: fires a sphere of rays around the caller, draws a small dot at
// every hit and removes the dots after a few seconds. The dots are one
// merged mesh that casts and receives no shadows.
internal static class Lidar
{
    /// <summary>
    /// Shorthand for the full-strength glow that the dots use.
    /// </summary>
    internal static Material Glow(Color c) => Glow(c, GlowEmission);

    // Same glow material at another emission strength, cached per colour
    // and strength.
    internal static Material Glow(Color c, float emission)
    {
        // Exact float compare, so only the literal GlowEmission value takes the base path.
        if (emission != GlowEmission)
        {
            // The null check also catches a cached material that Unity has destroyed, so it is
            // rebuilt.
            if (glowsBy.TryGetValue((c, emission), out var cached) && cached != null)
                return cached;
            // The dim copy starts from the base material, so it inherits the stripped textures and
            // tint.
            var baseMat = Glow(c, GlowEmission);
            if (baseMat == null) return null;
            cached = new Material(baseMat) { name = "CompanyRnD_Dim" };
            cached.SetColor("_EmissiveColor", c * emission);
            glowsBy[(c, emission)] = cached;
            return cached;
        }
        if (glows.TryGetValue(c, out var hit) && hit != null) return hit;
        Stations.FixShaders();
        var src = Stations.Bundle?.LoadAsset<Material>("Prop_TeleporterCore");
        // A failed load is not cached, so the next call tries again.
        if (src == null) return null;
        hit = new Material(src) { name = "CompanyRnD_Glow" };
        hit.SetTexture("_BaseColorMap", null);        // strip the source's texture,
        hit.SetColor("_BaseColor", c);                // tint by colour
        hit.SetTexture("_EmissiveColorMap", null);
        hit.SetColor("_EmissiveColor", c * GlowEmission);
        hit.SetColor("_EmissiveColorLDR", c);         // LDR fallback stays the plain colour
        glows[c] = hit;
        return hit;
    }

    private static readonly Dictionary<Color, Material> glows = new();
    private static readonly Dictionary<(Color, float), Material> glowsBy = new();

    /// <summary>
    /// Level 2 gives a range of 25 units and 8 seconds of dots.
    /// </summary>
    public static float Range(float lvl) => 15f + 5f * lvl;
    public static float Seconds(float lvl) => 4f + 2f * lvl;

    private const float GlowEmission = 6f;

    public static void Pulse(Vector3 from, float lvl)
    {
        var mat = Glow(new Color(0.30f, 0.95f, 1.00f));
        if (mat == null) { Plugin.Log.LogWarning("LIDAR: no material for the dots"); return; }

        // Level 0 gives 600 rays and level 3 gives 1200. The cap of 10000 is reached at level 47.
        int rays = Mathf.Min(10000, 600 + Mathf.RoundToInt(200f * lvl));
        float range = Range(lvl);
        // -1 tests every layer when no round is loaded.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        // fibonacci sphere over the full 360: evenly spread directions, and
        // the ground under the caller gets its share too.
        var hits = new List<Vector3>(rays);
        float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));   // golden angle: pi * (3 - sqrt5)
        for (int i = 0; i < rays; i++)
        {
            // The half-step offset keeps rays off the exact poles. With 600 rays, y runs from
            // about 0.9983 down to -0.9983.
            float y = 1f - (i + 0.5f) * 2f / rays;
            // Radius of that latitude's circle, which keeps dir at unit length.
            float r = Mathf.Sqrt(1f - y * y);
            float th = goldenAngle * i;
            var dir = new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r);
            if (Physics.Raycast(from, dir, out var hit, range, mask, QueryTriggerInteraction.Ignore))
                hits.Add(hit.point + hit.normal * 0.02f);      // off the wall so the dot shows
        }

        TestLog.Log("LIDAR", $"rays={rays} hits={hits.Count} range={range:0}");
        // With no hits, no mesh is built and no countdown starts.
        if (hits.Count == 0) return;

        var go = new GameObject("CompanyRnD.LidarDots");
        go.AddComponent<MeshFilter>().sharedMesh = Dots(hits, 0.045f);
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // Countdown starts the moment the dots land.
        EffectsHud.Start("lidar", Seconds(lvl));
        StartOfRound.Instance.StartCoroutine(FadeOut(go, Seconds(lvl)));
    }

    // Played out: tear down.
    private static IEnumerator FadeOut(GameObject go, float seconds)
    {
        float end = Time.time + seconds;
        // Stops early if the dots were destroyed elsewhere.
        while (go != null && Time.time < end)
        {
            if (end - Time.time < 1f)
                go.transform.localScale = Vector3.one;
            yield return null;
        }
        if (go != null)
        {
            // The mesh was created at runtime for this pulse, and destroying the GameObject alone
            // would not free it.
            Object.Destroy(go.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(go);
        }
    }

    // Every point becomes a small octahedron: six tips, eight faces.
    internal static Mesh Dots(List<Vector3> pts, float s)
    {
        var verts = new List<Vector3>(pts.Count * 6);
        var tris = new List<int>(pts.Count * 24);
        // Tips 0-3 lie in the horizontal plane, 4 is the top and 5 the bottom. The first four
        // faces form the upper half.
        int[] faces = { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
        foreach (var p in pts)
        {
            int first = verts.Count;
            verts.Add(p + new Vector3(s, 0f, 0f));
            verts.Add(p + new Vector3(-s, 0f, 0f));
            verts.Add(p + new Vector3(0f, 0f, s));
            verts.Add(p + new Vector3(0f, 0f, -s));
            verts.Add(p + new Vector3(0f, s, 0f));
            verts.Add(p + new Vector3(0f, -s, 0f));
            foreach (int f in faces)
                tris.Add(first + f);
        }
        // 32-bit indices lift the 65535-vertex limit, which would otherwise cap one mesh at 10922
        // dots.
        var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        // Tips are shared between faces, so normals are averaged across them.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
