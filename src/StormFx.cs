using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MightGuyMod
{
    // Effect meshes stored as JSON in the assets' VFX folder, loaded once and cached by file name.
    // A missing or unreadable file is logged and cached as null.
    [System.Serializable]
    public class FxMeshJson { public string name; public float[] v; public float[] uv; public int[] t; }
    // A volume mesh file adds per-vertex normals n (x, y, z) and a per-vertex scalar a.
    [System.Serializable]
    public class VolMeshJson { public string name; public float[] v; public float[] n; public float[] a; public float[] uv; public int[] t; }

    public static class StormFx
    {
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        public static Mesh Mesh(string file)
        {
            // Failed loads are cached as null too, so a bad file is not read again.
            if (meshes.TryGetValue(file, out Mesh m)) return m;
            m = null;
            try
            {
                var p = Path.Combine(Path.Combine(Media.Assets, "VFX"), file);
                if (File.Exists(p))
                {
                    var j = Media.Read<FxMeshJson>(p);
                    // v holds x, y, z triples, uv holds u, v pairs for the same vertices, and t
                    // holds vertex indices three per triangle.
                    int n = j.v.Length / 3;
                    var v = new Vector3[n]; var uv = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        v[i] = new Vector3(j.v[i * 3], j.v[i * 3 + 1], j.v[i * 3 + 2]);
                        uv[i] = new Vector2(j.uv[i * 2], j.uv[i * 2 + 1]);
                    }
                    m = new Mesh { name = "MightGuy_" + file };
                    // Large meshes go past the 16-bit index limit and need 32-bit indices.
                    if (n > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    // The index format is set before the triangles are assigned.
                    m.vertices = v; m.uv = uv; m.triangles = j.t;
                    // Normals come from the triangles, since the file carries none.
                    m.RecalculateBounds(); m.RecalculateNormals();
                }
                else Plugin.Log.LogWarning("MIGHTGUY_FX missing mesh " + p);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MIGHTGUY_FX mesh " + file + " " + e.Message); }
            return meshes[file] = m;
        }

        /// <summary>
        /// Builds a child renderer showing a cached effect mesh with the given material, with no
        /// shadows cast or received.
        /// </summary>
        public static MeshRenderer Part(Transform parent, string mesh, Material mat, string name)
        {
            var go = new GameObject(name);
            // Parent without keeping the world position, so the part sits at the parent's origin.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Mesh(mesh);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }
    }

    /// <summary>
    /// A volume mesh from the assets' VFX folder kept as editable data: the 3D tiger and dragon
    /// rewrite its vertices and colours into their own mesh copies every frame. One instance per
    /// file, shared by every caller, so a change to v (TigerFx's one-time reshape behind shaped)
    /// is seen by all of them.
    /// </summary>
    public sealed class VolMesh
    {
        static readonly Dictionary<string, VolMesh> loaded = new Dictionary<string, VolMesh>();

        /// <summary>Vertex positions and normals; the per-vertex scalar; UVs; triangle indices.</summary>
        public Vector3[] v, n;
        public float[] a;
        public Vector2[] uv;
        public int[] t;
        /// <summary>The vertices' box as loaded.</summary>
        public Bounds bounds;
        /// <summary>Set by a caller that has reshaped v in place.</summary>
        public bool shaped;

        /// <summary>
        /// The cached mesh of file, or null when the file is missing or unreadable (logged once,
        /// and the null is cached too). A file without normals leaves n null; a missing a or uv
        /// reads as zeros.
        /// </summary>
        public static VolMesh Load(string file)
        {
            if (loaded.TryGetValue(file, out VolMesh m)) return m;
            m = null;
            try
            {
                var p = Path.Combine(Path.Combine(Media.Assets, "VFX"), file);
                if (File.Exists(p)) m = From(Media.Read<VolMeshJson>(p));
                else Plugin.Log.LogWarning("MIGHTGUY_FX missing mesh " + p);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("MIGHTGUY_FX mesh " + file + " " + e.Message); }
            return loaded[file] = m;
        }

        static VolMesh From(VolMeshJson j)
        {
            int count = j.v.Length / 3;
            var m = new VolMesh { v = new Vector3[count], a = new float[count], uv = new Vector2[count], t = j.t ?? new int[0] };
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                var p = m.v[i] = new Vector3(j.v[i * 3], j.v[i * 3 + 1], j.v[i * 3 + 2]);
                if (i == 0) { lo = p; hi = p; }
                lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
                hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
                if (j.a != null && i < j.a.Length) m.a[i] = j.a[i];
                if (j.uv != null && i * 2 + 1 < j.uv.Length) m.uv[i] = new Vector2(j.uv[i * 2], j.uv[i * 2 + 1]);
            }
            m.bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            if (j.n != null)
            {
                // A shorter normal list is kept short; callers check its length.
                m.n = new Vector3[Mathf.Min(count, j.n.Length / 3)];
                for (int i = 0; i < m.n.Length; i++) m.n[i] = new Vector3(j.n[i * 3], j.n[i * 3 + 1], j.n[i * 3 + 2]);
            }
            return m;
        }

        /// <summary>
        /// A new Mesh of these vertices, normals, UVs and triangles, marked dynamic for callers
        /// that rewrite it every frame.
        /// </summary>
        public Mesh Instance(string name)
        {
            var m = new Mesh { name = name };
            // Large meshes go past the 16-bit index limit and need 32-bit indices.
            if (v.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.MarkDynamic();
            m.vertices = v;
            if (n != null && n.Length == v.Length) m.normals = n;
            m.uv = uv; m.triangles = t;
            m.bounds = bounds;
            return m;
        }
    }
}
