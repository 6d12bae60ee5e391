/*
 * Draws a whirlwind of arcs that turn with the character. Begin builds four arc renderers chosen
 * by form and runs LateUpdate once, so the first frame is already placed. Each frame, LateUpdate
 * takes the foot lying farthest from the pelvis in the horizontal plane as the anchor and turns
 * its direction into a yaw angle. It tracks which way that angle is turning, then lays the arcs
 * around the core at a smoothed foot height, mirrored to the spin. Forms other than None also shed
 * flame or smoke quads behind the sweep. End shortens the lifetime, and the object destroys itself
 * once its age passes total.
 */
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>
    /// 旋風のエフェクト。踏み込む側の足を支点に、キャラごと回る重ねた弧の筋を立ち上げる。
    ///   形態で風の色を分け、形態中は外周から紙片（炎／煙）を払う。
    /// </summary>
    public sealed class HurricaneFx : MonoBehaviour
    {
        private CharVisual v; private CharacterBody b; private GuyForm f;
        /// <summary>
        /// total is compared against age since born, not against an absolute time.
        /// </summary>
        private float born, total, last;
        private Transform heel;
        private Transform[] feet = new Transform[2];
        private Transform pelvis;
        private readonly System.Collections.Generic.List<MeshRenderer> parts =
            new System.Collections.Generic.List<MeshRenderer>();
        private MaterialPropertyBlock mpb;
        private float shed;
        /// <summary>
        /// spinSign is a blended value between -1 and 1: its sign mirrors the arcs, and its size
        /// scales the yaw offsets.
        /// </summary>
        private float spinSign = 1f;
        private float prevAng;
        private bool havePrev;
        private bool havePrevY;
        private float heelY;

        /// <summary>total は実時間の総寿命。End で短く切り上げられる。
        /// </summary>
        public static HurricaneFx Begin(CharVisual v, CharacterBody b, GuyForm f, float total, string heelBone)
        {
            if (!v || !b) return null;
            var go = new GameObject("MightGuyHurricaneFx");
            var hf = go.AddComponent<HurricaneFx>();
            hf.v = v; hf.b = b; hf.f = f; hf.total = total; hf.born = Time.time;
            hf.heel = v.Bone(heelBone); // 踏み込む側の足（左右はキャラごとに違う）
            hf.pelvis = v.Bone("pelvis");
            hf.mpb = new MaterialPropertyBlock();
            if (f == GuyForm.None)
            {
                hf.Add(GuyFx.ArcMesh(210f, 0.62f), GuyFx.MAir);
                hf.Add(GuyFx.ArcMesh(150f, 0.68f), GuyFx.MAir);
                hf.Add(GuyFx.ArcMesh(240f, 0.5f), GuyFx.MAirDark);
                hf.Add(GuyFx.ArcMesh(150f, 0.68f), GuyFx.MAir);
            }
            else if (f == GuyForm.Seventh)
            {
                hf.Add(GuyFx.ArcMesh(210f, 0.62f), GuyFx.MFlame);
                hf.Add(GuyFx.ArcMesh(150f, 0.68f), GuyFx.MFlame);
                hf.Add(GuyFx.ArcMesh(240f, 0.5f), GuyFx.MAirDark);
                hf.Add(GuyFx.ArcMesh(150f, 0.45f), GuyFx.MFlame);
            }
            else
            {
                hf.Add(GuyFx.ArcMesh(210f, 0.62f), GuyFx.MFlame);
                hf.Add(GuyFx.ArcMesh(150f, 0.68f), GuyFx.MFlame);
                hf.Add(GuyFx.ArcMesh(240f, 0.5f), GuyFx.MAirDark);
                hf.Add(GuyFx.ArcMesh(150f, 0.45f), GuyFx.MFlame);
            }
            if (hf.parts.Count > 2) hf.parts[2].enabled = false; // 3本目の暗い弧は表示しない
            // The fourth arc takes the first arc's material, so it is flame in Seventh and Eighth
            // and air in None.
            if (hf.parts.Count > 3) hf.parts[3].sharedMaterial = hf.parts[0].sharedMaterial;
            hf.feet[0] = v.Bone("l foot"); hf.feet[1] = v.Bone("r foot");
            hf.LateUpdate();
            return hf;
        }
        private void Add(Mesh m, Material mat)
        {
            var go = new GameObject("p"); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            parts.Add(r);
        }
        /// <summary>
        /// For example, total 1 and End at age 0.3 give total 0.48. Mathf.Min means End never
        /// lengthens the effect, and a call later than total minus fade changes nothing.
        /// </summary>
        public void End(float fade = 0.18f) { total = Mathf.Min(total, Time.time - born + fade); }

        private void LateUpdate()
        {
            float t = Time.time - born;
            if (!v || !b || t > total) { Destroy(gameObject); return; }
            Vector3 core = pelvis ? pelvis.position : b.corePosition;
            // Any present foot beats the starting backBest of -1, so heel stays the anchor only
            // when both foot bones are missing.
            var anch = heel; float backBest = -1f;
            foreach (var q in feet)
            {
                if (!q) continue;
                Vector3 dd = q.position - core; dd.y = 0f;
                if (dd.sqrMagnitude > backBest) { backBest = dd.sqrMagnitude; anch = q; }
            }
            // With no anchor at all, the direction is one unit ahead of the visual.
            Vector3 dv = (anch ? anch.position : core + v.transform.forward) - core;
            float downY = dv.y; dv.y = 0f;
            // Atan2(x, z) gives yaw from +Z toward +X, matching the Y angle of Quaternion.Euler. A
            // foot almost directly under the core falls back to 0.
            float ang = dv.sqrMagnitude > 1e-4f ? Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg : 0f;
            if (havePrev)
            {
                float d = Mathf.DeltaAngle(prevAng, ang);
                // Turns under 1 degree per frame are ignored. Starting from 1, two frames of
                // reverse turning give 0 and then -0.5; qSign treats 0 as positive, so the arcs
                // mirror on the second frame.
                if (Mathf.Abs(d) > 1f) spinSign = Mathf.Lerp(spinSign, Mathf.Sign(d), 0.5f);
            }
            prevAng = ang; havePrev = true;
            // 半径は形態ごとの倍率と調整値で決める。
            float scale = Mathf.Max(1.2f, dv.magnitude) * 1.35f * (f == GuyForm.Eighth ? 1.3f : f == GuyForm.Seventh ? 1.15f : 1f) * (f == GuyForm.Eighth ? Tuning.HurricaneMul8 / 1.45f : f == GuyForm.Seventh ? Tuning.HurricaneMul7 / 1.2f : 1f);
            // Fades in over 0.05 s and out over the last 0.18 s before total, the same length as
            // End's default fade.
            float vis = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((total - t) / 0.18f);
            var cam = Fx.Cam();
            if (cam) vis *= QuadAnim.NearFade(cam.transform.position, core, 2.5f);
            // Exponential smoothing at a rate of 12 per second, independent of frame rate; the
            // first frame takes the raw height.
            heelY = havePrevY ? Mathf.Lerp(heelY, downY, 1f - Mathf.Exp(-Time.deltaTime * 12f)) : downY;
            havePrevY = true;
            // Keeps the arcs between 0.55 below and 0.1 above the pelvis height.
            float baseY = Mathf.Clamp(heelY, -0.55f, 0.1f);
            Vector3 qSign = new Vector3(spinSign >= 0f ? 1f : -1f, 1f, 1f);
            for (int i = 0; i < parts.Count; i++)
            {
                var tr = parts[i].transform;
                bool down = false;
                // Arc 0 sits at the anchor angle, while arcs 1 and 3 are turned 40 and 85 degrees
                // away, on the side set by spinSign.
                float tilt = i == 3 ? -3f : (i == 1 ? 3f : 2f);
                float yaw = i == 3 ? -85f : (i == 1 ? -40f : i == 2 ? -15f : 0f);
                var rot = Quaternion.Euler(tilt, ang + yaw * spinSign, 0f);
                // Relative radii are 1, 0.86, 0.95 and 0.72 for arcs 0 to 3, with heights of 0,
                // +0.16, -0.12 and +0.30 from the next line.
                float s = scale * (i == 3 ? 0.72f : i == 2 ? (down ? 1.08f : 0.95f) : i == 1 ? 0.86f : 1f) * (down && i == 1 ? 0.72f : 1f);
                float yOff = i == 3 ? 0.30f : i == 2 ? -0.12f : i == 1 ? 0.16f : 0f;
                tr.SetPositionAndRotation(core + Vector3.up * ((down ? Mathf.Max(baseY, 0.05f) : baseY) + yOff),
                    down ? Quaternion.Euler(i == 1 ? 18f : 10f, t * 1100f * spinSign, 0f) : rot);
                tr.localScale = new Vector3(s * (down ? 1f : qSign.x), 1f, s); // 回転方向に合わせて弧を鏡映する
                Color c;
                // Index 2 gets the darker tint in each form, although Begin disables its renderer.
                if (f == GuyForm.None) c = i == 2 ? new Color(0.42f, 0.47f, 0.55f, 0.5f * vis) : new Color(1f, 1f, 1f, (i == 0 ? 1f : 0.75f) * vis);
                else if (f == GuyForm.Seventh) c = i == 2 ? new Color(0.35f, 0.45f, 0.6f, 0.45f * vis) : new Color(0.6f, 0.85f, 1f, (i == 0 ? 1f : 0.85f) * vis);
                else c = i == 2 ? new Color(0.7f, 0.08f, 0.03f, 0.7f * vis) : i == 1 ? new Color(1f, 0.7f, 0.4f, 0.9f * vis) : i == 0 ? new Color(1f, 0.4f, 0.14f, vis) : new Color(1f, 0.3f, 0.1f, 0.9f * vis);
                mpb.SetColor("_TintColor", c);
                // The texture tiles 1.5 times across and scrolls at -3.5 per second along U.
                mpb.SetVector("_MainTex_ST", new Vector4(down ? 1f : 1.5f, down ? 1f : 1f, -t * (down ? (i == 1 ? -1.6f : 2.2f) : 3.5f), 0f));
                parts[i].SetPropertyBlock(mpb);
            }
            // The vis threshold holds back shedding during the first 0.01 s of fade-in and the end
            // of the fade-out.
            if (f != GuyForm.None && vis > 0.2f)
            {
                shed += Time.deltaTime * (f == GuyForm.Eighth ? 34f : 26f);
                while (shed >= 1f)
                {
                    shed -= 1f;
                    // Trails the current angle by up to 110 degrees for Eighth or 80 otherwise,
                    // against the spin, so the pieces appear behind the sweep at 0.85 to 1.05 of
                    // the radius.
                    float a = ang - Random.Range(0f, f == GuyForm.Eighth ? 110f : 80f) * spinSign;
                    Vector3 dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    Vector3 at = core + dir * scale * Random.Range(0.85f, 1.05f) + Vector3.up * baseY;
                    float s = Random.Range(0.6f, 1.05f) * (f == GuyForm.Eighth ? 1.1f : 1f);
                    if (f == GuyForm.Eighth)
                        QuadAnim.Play(GuyFx.FireRed, at, at + Vector3.up * 0.8f + dir * 0.6f,
                            new Vector3(s * 0.6f, s, 1f), new Vector3(s * 0.9f, s * 1.6f, 1f),
                            Quaternion.identity, true, new Color(1f, 1f, 1f, 0.9f), 0.30f, 8, 8);
                    else
                        QuadAnim.Play(GuyFx.SmokeFlame, at, at + Vector3.up * 0.5f,
                            Vector3.one * s * 0.6f, Vector3.one * s * 1.2f, Quaternion.identity,
                            true, new Color(0.55f, 0.82f, 1f, 0.75f), 0.26f, 4, 4);
                }
            }
        }
    }
}
