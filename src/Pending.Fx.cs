// PENDING: compile-only skeleton, replaced by the real Fx, FxBase and VolMesh (issue 4).
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace MightGuyMod
{
    public static class Fx
    {
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        public static Texture2D Soft, Ring, Cloud;
        public static Material Glow, SmokeMat, AlphaSoft;
        public static Mesh QuadMesh;
        public static void Prepare() { }
        public static Material Additive(Texture t) => null;
        public static Material AlphaTex(Texture t) => null;
        public static Material Transparent(bool flag) => null;
        public static Material Soft3D(Material m, float soft, int queue, bool flag) => m;
        public static GameObject Quad(Transform parent, Material mat, string name) => null;
        public static ParticleSystem Particles(Transform parent, Material mat, Color c, float size, float life, float speed, int max) => null;
        public static ParticleSystem Pool(string name, Material mat, int max, float gravity, float x, AnimationCurve size, Gradient colour) => null;
        public static Gradient Grad(object[] pairs) => null;
        public static Color32 Enc(Color c) => default;
        public static void Debris(Vector3 at, float radius, int count, float speed, float life) { }
        public static Camera Cam() => null;
        public static GameObject MakeEffect(string name, Action<GameObject> setup) => null;
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat) { }
        public static void Local(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat) { }
    }
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float life;
        protected float Age;
        protected abstract void Begin();
    }
    public sealed class VolMesh
    {
        public Vector3[] v, n; public float[] a; public Vector2[] uv; public int[] t; public Bounds bounds; public bool shaped;
        public static VolMesh Load(string file) => null;
        public Mesh Instance(string name) => null;
    }
}
