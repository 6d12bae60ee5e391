using UnityEngine;
using System.Collections.Generic;

namespace MightGuyMod
{
    // One quad moving between two points while growing between two scales, optionally facing the camera,
    // optionally stepping through an atlas of columns/rows over its life. Tinted and faded through a
    // MaterialPropertyBlock, so no material instances are made. Pooled.
    public sealed class QuadAnim : MonoBehaviour
    {
        static readonly List<QuadAnim> pool = new List<QuadAnim>();
        MeshRenderer mr; MaterialPropertyBlock mpb;
        float born, life;
        Vector3 s0, s1, p0, p1;
        Color c;
        bool face;
        Quaternion rot;
        // Atlas layout; zero columns or rows means a still that only moves, grows and fades.
        int cols, rows, row;
        // Counts every Play call, for a test harness.
        public static int Played;

        static QuadAnim Get(Material m)
        {
            QuadAnim q = null;
            // Scanning from the end lets RemoveAt drop destroyed entries without skipping any.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                if (!pool[i]) { pool.RemoveAt(i); continue; }
                if (!pool[i].gameObject.activeSelf) { q = pool[i]; break; }
            }
            if (!q)
            {
                // The pool stops at 600 quads. Past that, Play shows nothing.
                if (pool.Count > 600) return null;
                var go = Fx.Quad(null, m, "MightGuyQuad");
                DontDestroyOnLoad(go);
                q = go.AddComponent<QuadAnim>();
                q.mr = go.GetComponent<MeshRenderer>(); q.mpb = new MaterialPropertyBlock();
                pool.Add(q);
            }
            // The material is set again each time, since a pooled quad may have been made with
            // another one.
            q.mr.sharedMaterial = m;
            q.gameObject.SetActive(true);
            return q;
        }

        public static void Play(Material m, Vector3 p0, Vector3 p1, Vector3 s0, Vector3 s1,
            Quaternion rot, bool faceCam, Color c, float life, int cols = 0, int rows = 0)
        {
            Played++;
            var q = Get(m);
            if (!q) return;
            q.born = Time.time; q.life = life; q.p0 = p0; q.p1 = p1; q.s0 = s0; q.s1 = s1;
            q.rot = rot; q.face = faceCam; q.c = c; q.cols = cols; q.rows = rows;
            // One random row is kept for the whole life; only the column steps with time.
            q.row = rows > 0 ? Random.Range(0, rows) : 0;
            // Ticking right away places the quad before it renders, rather than at its old pooled
            // pose.
            q.Tick();
        }

        void LateUpdate() { Tick(); }

        // Fades an effect out as it nears the camera so it doesn't cover the view: hidden within
        // 2.5 m plus about a third of its size, full strength from a little over twice that distance.
        public static float NearFade(Vector3 cam, Vector3 p, float size)
        {
            float d = (p - cam).magnitude, nearS = 2.5f + size * 0.35f;
            // For example, with size 2, nearS is 3.2: the effect is hidden within 3.2 m and at
            // full strength from 3.2 + 3.84 = 7.04 m.
            return Mathf.Clamp01((d - nearS) / (nearS * 1.2f));
        }

        void Tick()
        {
            // Life is floored at 0.01 s so the division never hits zero.
            float f = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.01f, life));
            if (f >= 1f) { gameObject.SetActive(false); return; }
            // This is an ease-out: at f = 0.5, e = 0.75, so motion and growth slow toward the end.
            float e = 1f - (1f - f) * (1f - f);
            transform.position = Vector3.Lerp(p0, p1, e);
            transform.localScale = Vector3.Lerp(s0, s1, e);
            if (face)
            {
                var cam = Fx.Cam();
                if (cam) transform.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up) * rot;
            }
            else transform.rotation = rot;
            // Atlas animations fade in, hold, and fade out at the end; stills fade across their whole life.
            bool anim = cols > 0 && rows > 0;
            // Atlas quads ramp in over the first 12%, hold until 80%, then fade over the last 20%.
            // Stills ramp in, then fade linearly to zero at f = 1.
            float a = anim ? (f < 0.12f ? f / 0.12f : 1f) * (f > 0.8f ? (1f - f) / 0.2f : 1f)
                           : (f < 0.12f ? f / 0.12f : 1f - (f - 0.12f) / 0.88f);
            var viewCam = Fx.Cam();
            // The x scale stands in for the quad's size.
            if (viewCam) a *= NearFade(viewCam.transform.position, transform.position, transform.localScale.x);
            if (anim)
            {
                // Min keeps the column index inside the atlas.
                int col = Mathf.Min(cols - 1, (int)(f * cols));
                // Rows count from the top of the texture. With 8 columns and 8 rows, row 0 tiles
                // at 0.125 with a y offset of 0.875.
                mpb.SetVector("_MainTex_ST", new Vector4(1f / cols, 1f / rows, col / (float)cols,
                    1f - (row + 1f) / rows));
            }
            else mpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
            mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, c.a * a));
            mr.SetPropertyBlock(mpb);
        }
    }
}
