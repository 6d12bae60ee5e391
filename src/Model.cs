/*
 * Defines DataContract-serializable types for model data and a static Media class that reads
 * assets from the Assets folder beside the plugin. Load fills the model table from a required base
 * pack, then lets optional packs add or replace entries. Texture and Icon load PNGs on first use
 * and cache them for the rest of the session. Texture also injects authored lower mip levels when
 * present. Load must run before Model; HasModel is the check that is safe to call earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace MightGuyMod
{
    // Model asset data: skeleton, skinned meshes and baked animation clips.
    [Serializable] public class PoseData
    {
        public float[] p; public float[] q; public float[] s;
    }

    [Serializable] public class BoneData
    {
        public string name; public int parent; public PoseData rest;
    }

    [Serializable] public class MeshData
    {
        public string name; public string texture;
        public float[] color; public float[] v; public float[] n; public float[] uv;
        public float[] bw; public int[] bi;
        public int[] tri;
    }

    [Serializable] public class FrameData
    {
        public PoseData[] bones;
    }

    [Serializable] public class ClipData
    {
        public string name; public float duration; public bool loop;
        public FrameData[] frames;
    }

    [Serializable] public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }

    public static class Media
    {
        static Dictionary<string, ModelData> models;

        /// <summary>
        /// Resolves to an Assets folder next to the plugin DLL.
        /// </summary>
        public static string Assets { get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets"); } }

        /// <summary>
        /// Deserializes a JSON file with DataContractJsonSerializer; the stream is disposed even if
        /// reading fails.
        /// </summary>
        public static T Read<T>(string path)
        {
            using (var fs = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(fs);
        }

        public static void Load()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The base pack is required; the loop below only reads packs that exist.
            models = MightGuyPack.Load(Path.Combine(Assets, "MightGuyModels.bin"));
            // optional packs add to or replace entries of the base pack
            foreach (string extra in new[] { "MightGuyExtra.bin", "MightGuySkins.bin", "MightGuySand.bin" })
            {
                string p = Path.Combine(Assets, extra);
                if (!File.Exists(p)) continue;
                // Packs load in array order, so a later pack wins when two define the same key.
                foreach (var kv in MightGuyPack.Load(p)) models[kv.Key] = kv.Value;
            }
            Plugin.Log.LogInfo("MIGHTGUY_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns false instead of failing when Load has not run yet.
        /// </summary>
        public static bool HasModel(string role) { return models != null && models.ContainsKey(role); }

        public static ModelData Model(string role)
        {
            // A missing role throws instead of returning null.
            if (!models.TryGetValue(role, out var m)) throw new InvalidDataException("MightGuy model missing: " + role);
            return m;
        }

        static readonly System.Collections.Generic.Dictionary<string, Texture2D> textures = new System.Collections.Generic.Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>Load-on-first-use, cache forever (missing files are cached as null).</summary>
        public static Texture2D Texture(string file)
        {
            // Null or empty names return null without being cached.
            if (string.IsNullOrEmpty(file)) return null;
            if (textures.TryGetValue(file, out var tex)) return tex;
            string p = Path.Combine(Assets, file);
            // Falls back to the VFX subfolder when the file is not at the top level.
            if (!File.Exists(p)) p = Path.Combine(Assets, "VFX", file);
            // Caching the miss means later calls return null without checking the disk again.
            if (!File.Exists(p)) return (textures[file] = null);
            // LoadImage replaces the 2×2 placeholder with the PNG's real size.
            tex = new Texture2D(2, 2);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(p));
            tex.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(tex, p);
            // Only Storm_2itc textures without "eye" in the name get trilinear filtering and aniso
            // 8.
            if (file.StartsWith("Storm_2itc") && !file.Contains("eye")) { tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 8; }
            return textures[file] = tex;
        }

        /// <summary>Authored lower mips, deployed beside the base PNG as name.mipN.png.
        /// Levels whose size doesn't match are skipped.</summary>
        static void LoadAuthoredMips(Texture2D t, string path)
        {
            // Textures without a mip chain have no lower levels to fill.
            if (t.mipmapCount < 2) return;
            // Strips the four-character ".png" extension.
            string stem = path.Substring(0, path.Length - 4);
            int took = 0;
            for (int k = 1; k < t.mipmapCount; k++)
            {
                string mp = stem + ".mip" + k.ToString() + ".png";
                // Loading stops at the first missing level, so later files in a gap are ignored.
                if (!File.Exists(mp)) break;
                var lt = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(lt, File.ReadAllBytes(mp));
                // Example: a 512×256 base at level 2 expects 128×64.
                int w = Math.Max(1, t.width >> k), h = Math.Max(1, t.height >> k);
                if (lt.width == w && lt.height == h) { t.SetPixels32(lt.GetPixels32(), k); took++; }
                else Plugin.Log?.LogWarning("MIGHTGUY_MIPS size mismatch " + mp);
                // The temporary texture is destroyed whether its pixels were used or not.
                UnityEngine.Object.Destroy(lt);
            }
            if (took > 0)
            {
                t.Apply(false); // keep the authored levels; don't regenerate mips
                Plugin.Log?.LogInfo("MIGHTGUY_MIPS " + System.IO.Path.GetFileName(path) + " levels=" + took + " of " + (t.mipmapCount - 1) + " fmt=" + t.format);
            }
        }

        public static Sprite Icon(string role)
        {
            if (icons.TryGetValue(role, out var s)) return s;
            string p = Path.Combine(Assets, "Icons", role + ".png");
            Texture2D tex;
            if (File.Exists(p))
            {
                tex = new Texture2D(2, 2);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(p));
            }
            else
            {
                tex = PlaceholderIcons.Make(role); // flat art until real icons exist
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            // Crops a centred square: a 300×200 texture gives d = 200 with the rect starting at x
            // = 50.
            int d = Math.Min(tex.width, tex.height);
            return icons[role] = Sprite.Create(tex, new Rect((tex.width - d) / 2, (tex.height - d) / 2, d, d), Vector2.one * 0.5f);
        }
    }
}
