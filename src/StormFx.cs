using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MightGuyMod
{
    // Effect meshes stored as JSON in the assets' VFX folder, loaded once and cached by file name.
    // A missing or unreadable file is logged and cached as null.
    [System.Serializable]
    public class FxMeshJson { public string name; public float[] v; public float[] uv; public int[] t; }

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
}
