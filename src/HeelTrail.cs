using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace MightGuyMod
{
    // Ribbon trailing from a heel. Each sample is a segment on the hip-to-heel line, running from just
    // behind the heel outward by the form's width. It carries the time it was made and is dropped once it
    // is older than the trail's life. In the fiery forms, flame sprites are thrown along the heel's path
    // as it moves.
    public sealed class HeelTrail : MonoBehaviour
    {
        static readonly List<HeelTrail> pool = new List<HeelTrail>();
        struct Sample { public Vector3 a, b; public float t; }
        readonly List<Sample> pts = new List<Sample>();

        Mesh mesh; MeshRenderer mr; Material mat; CharVisual v; Transform limb, hip;
        GuyForm form; float life, width;
        Vector3 lastHeel; float flameAcc;

        /// <summary>
        /// Takes a free pooled trail or makes one, then sets it up for this heel and form. Returns
        /// null when the visual or either bone is missing.
        /// </summary>
        public static HeelTrail Attach(CharVisual cv, string bone, GuyForm f)
        {
            if (!cv) return null;
            var limb = cv.Bone(bone);
            var hip = cv.Bone("pelvis");
            if (!limb || !hip) return null;
            // Forget pooled trails whose objects have been destroyed.
            pool.RemoveAll(x => !x);
            HeelTrail t = null;
            // Only an inactive trail is reused; an active one may still be drawing its fading tail
            // after release.
            foreach (var x in pool) if (!x.gameObject.activeSelf) { t = x; break; }
            if (!t)
            {
                var go = new GameObject("MightGuyHeelTrail");
                // Pooled trails outlive scene loads, so the static pool keeps pointing at live
                // objects.
                DontDestroyOnLoad(go);
                t = go.AddComponent<HeelTrail>();
                t.mesh = new Mesh(); t.mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
                t.mr = go.AddComponent<MeshRenderer>();
                t.mr.shadowCastingMode = ShadowCastingMode.Off; t.mr.receiveShadows = false;
                t.mat = Fx.Transparent(true);
                t.mr.sharedMaterial = t.mat;
                pool.Add(t);
            }
            t.gameObject.SetActive(true);
            t.v = cv; t.limb = limb; t.hip = hip; t.form = f; t.pts.Clear();
            // A reused trail may have been released, so release time and feeding are reset.
            t.releaseAt = float.MaxValue; t.feeding = true;
            t.life = f == GuyForm.Zero ? 0.22f : 0.30f;
            // The strip grows with the larger forms.
            t.width = f == GuyForm.Eighth ? 1.25f : f == GuyForm.Seventh ? 0.95f : 0.8f;
            t.mat.mainTexture = f == GuyForm.Zero ? GuyFx.StormTex("2efb_akj05_0.png") : GuyFx.StormTex("5guveff1_fire00_0.png");
            t.mat.SetInt("_DstBlend", (int)BlendMode.One);
            t.mat.SetColor("_TintColor", f == GuyForm.Eighth ? new Color(0.9f, 0.1f, 0.04f, 0.14f)
                : f == GuyForm.Seventh ? new Color(0.45f, 0.72f, 1f, 0.16f)
                : new Color(0.92f, 0.95f, 1f, 0.42f));
            // Resetting the last heel stops the first frame from counting travel since the trail
            // was last used.
            t.lastHeel = limb.position; t.flameAcc = 0f;
            return t;
        }

        // Stops feeding new segments after the given delay; the trail hides once its last segments expire.
        public void ReleaseIn(float s) { releaseAt = Time.time + s; }
        public void Release() { releaseAt = Time.time; }

        void LateUpdate()
        {
            var now = Time.time;
            if (now >= releaseAt) feeding = false;
            if (feeding && limb && hip)
            {
                var wp = limb.position;
                var dir = wp - hip.position; var m = dir.magnitude;
                // When the heel sits almost on the hip (under 0.01 m), the strip points up so
                // nothing is divided by near zero.
                dir = m > 0.01f ? dir / m : Vector3.up;
                var below = wp - dir * 0.06f;
                var above = wp + dir * width;
                // A segment is added only once its outer end has moved more than 0.04 m (0.0016 is
                // 0.04 squared). The first sample always goes in.
                if (pts.Count == 0 || (pts[pts.Count - 1].b - above).sqrMagnitude > 0.0016f)
                    pts.Add(new Sample { a = below, b = above, t = now });
                if (form != GuyForm.Zero)
                {
                    // Heel travel adds up until it passes 0.45 m in Eighth or 0.4 m otherwise.
                    // Then one flame is thrown, and any distance beyond the threshold is dropped.
                    flameAcc += (wp - lastHeel).magnitude; lastHeel = wp;
                    if (flameAcc > (form == GuyForm.Eighth ? 0.45f : 0.4f))
                    {
                        flameAcc = 0f;
                        var p = wp + dir * width * 0.45f;
                        var s = form == GuyForm.Eighth ? Random.Range(1.0f, 1.5f) : Random.Range(0.7f, 1.05f);
                        // Red fire for Eighth; a smaller cool-tinted flame for the other forms.
                        if (form == GuyForm.Eighth) QuadAnim.Play(GuyFx.FireRed, p, p + Vector3.up * 0.5f,
                            new Vector3(s * 0.6f, s, 1f), new Vector3(s * 0.9f, s * 1.5f, 1f),
                            Quaternion.identity, true, new Color(1f, 1f, 1f, 0.9f), 0.34f, 8, 8);
                        else QuadAnim.Play(GuyFx.SmokeFlame, p, p + Vector3.up * 0.4f,
                            Vector3.one * s * 0.7f, Vector3.one * s * 1.3f,
                            Quaternion.identity, true, new Color(0.55f, 0.8f, 1f, 0.75f), 0.3f, 4, 4);
                    }
                }
            }
            // Expiry runs after release too, so the trail shrinks from its old end until it is
            // gone.
            pts.RemoveAll(p => now - p.t > life);
            mesh.Clear();
            // A strip needs two samples. The mesh is cleared first so nothing stale is drawn. The
            // object hides, freeing it for the pool, only once it has stopped feeding.
            if (pts.Count < 2) { if (!feeding) gameObject.SetActive(false); return; }
            vs.Clear(); uv.Clear(); tri.Clear();
            var n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                // u goes from 0 at the oldest sample to 1 at the newest, and shrinks by up to half
                // with age. With n = 5 and i = 2, u = 0.5; at age 0.5 that becomes 0.5 × 0.75 =
                // 0.375.
                var u = i / (float)(n - 1);
                var age = Mathf.Clamp01((now - pts[i].t) / life);
                vs.Add(pts[i].a); vs.Add(pts[i].b);
                uv.Add(new Vector2(u * (1f - age * 0.5f), 0f));
                uv.Add(new Vector2(u * (1f - age * 0.5f), 1f));
                if (i > 0)
                {
                    // Two triangles join the previous pair (q, q+1) to this pair (q+2, q+3).
                    int q = (i - 1) * 2;
                    tri.Add(q); tri.Add(q + 1); tri.Add(q + 2);
                    tri.Add(q + 1); tri.Add(q + 3); tri.Add(q + 2);
                }
            }
            mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            LastPts = n; Built++;
        }

        readonly List<Vector3> vs = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> tri = new List<int>();
        bool feeding = true; float releaseAt = float.MaxValue;
        // Point count of the last built trail and how many trails were built, for a test harness.
        public static int LastPts, Built;
    }
}
