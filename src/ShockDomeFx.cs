/*
 * Plays a one-shot half dome that grows from a ground point. Play builds an object with its own
 * copy of the dome mesh, updates it once, and schedules its destruction at life plus 0.1 seconds.
 * Each LateUpdate grows and flattens the dome and sets each vertex's alpha by how edge-on it is to
 * the camera. It also fades the tint in and out.
 */
using UnityEngine;

namespace MightGuyMod
{
    // 拡大弾を半球形に：地面を起点に広がり、表面が対流する半球（ドーム）。
    // 視線に沿う縁ほど強く光らせ、正面は薄くして手前を隠さない。
    public sealed class ShockDomeFx : MonoBehaviour
    {
        public static void Play(Vector3 ground, float r1, Color c, float life, Material mat = null, float rimPow = 3f, float floor = 0f)
        {
            var go = new GameObject("MightGuyShockDome");
            var fx = go.AddComponent<ShockDomeFx>();
            fx.at = ground; fx.r1 = r1; fx.c = c; fx.life = life; fx.born = Time.time; fx.rimPow = rimPow; fx.floor = floor;
            var t = GuyFx.DomeMesh();
            // The mesh is copied so that writing vertex colours leaves the shared dome mesh
            // untouched; v keeps the template's local vertices, and OnDestroy frees the copy.
            fx.mesh = Object.Instantiate(t); fx.v = t.vertices; fx.col = new Color[fx.v.Length];
            go.AddComponent<MeshFilter>().sharedMesh = fx.mesh;
            fx.mr = go.AddComponent<MeshRenderer>();
            fx.mr.sharedMaterial = mat ? mat : GuyFx.MCloud;
            fx.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fx.mpb = new MaterialPropertyBlock();
            fx.LateUpdate();
            Object.Destroy(go, life + 0.1f);
        }
        private Mesh mesh; private Vector3[] v; private Color[] col;
        private MeshRenderer mr; private MaterialPropertyBlock mpb;
        private float born, life, r1, floor, rimPow = 3f;
        private Color c; private Vector3 at;
        private void OnDestroy() { if (mesh) Destroy(mesh); }
        private void LateUpdate()
        {
            float u = Mathf.Clamp01((Time.time - born) / life);
            float e = 1f - Mathf.Pow(1f - u, 3); // 素早く広がり、ゆっくり止まる
            // 半径は r1 の12%から r1 まで広がる
            float r = Mathf.Lerp(r1 * 0.12f, r1, e);
            transform.SetPositionAndRotation(at, Quaternion.Euler(0, u * 40f, 0));
            // At u 0.5, e is 0.875, so the radius is 0.89 of r1 and the height is 0.575 of the
            // radius; the dome also turns 40 degrees over its life.
            transform.localScale = new Vector3(r, r * Mathf.Lerp(0.75f, 0.55f, e), r);
            // With no camera, the eye is placed 50 units above the centre.
            var cam = Fx.Cam(); Vector3 ep = cam ? cam.transform.position : at + Vector3.up * 50f;
            var m2w = transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                var w = m2w.MultiplyPoint3x4(v[i]);
                var n = (w - at).normalized; var vw = (ep - w).normalized;
                // The normal is taken as the direction from the ground centre, so rim is 1 where
                // the surface is edge-on to the eye and 0 where it faces it. rimPow sharpens the
                // rim and floor adds a base level.
                float rim = 1f - Mathf.Abs(Vector3.Dot(n, vw));
                float prox = (ep - at).magnitude < r ? 0.6f : 1f; // カメラがドーム内にある時は薄く
                // The last factor is 0.6 at local y 0 and 1 from about y 0.067 up, which softens
                // the dome's base.
                col[i] = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Pow(rim, rimPow) * 1.3f + floor) * prox
                    * Mathf.Clamp01(v[i].y * 6f + 0.6f));
            }
            mesh.colors = col;
            // Fades in over the first 6% of life and smoothsteps out from 35% to the end; for
            // example, u 0.675 gives 0.5.
            float a = (u < 0.06f ? u / 0.06f : 1f) * (1f - St(0.35f, 1f, u));
            mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, c.a * a));
            // 表面の対流＝UVのスクロール
            mpb.SetVector("_MainTex_ST", new Vector4(2, 1, u * 0.6f, -u * 0.9f));
            mr.SetPropertyBlock(mpb);
        }
        private static float St(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }
    }
}
