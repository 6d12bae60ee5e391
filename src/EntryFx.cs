/*
 * Draws an entry effect for as long as the object lives. Begin builds one or two cone renderers as
 * children, and LateUpdate then places them each frame at the foot that leads along dir, fades
 * them in and pulses them. While the effect is not ending, LateUpdate also sprays streaks that run
 * against dir, and either feeds trailing ribbons or spawns tweened strokes. End starts a 0.12
 * second fade and ends the ribbons. The object destroys itself when that fade reaches zero, or at
 * once if the body or visual is gone. One MaterialPropertyBlock is rewritten for each cone just
 * before that cone applies it.
 */
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    // 入場の「のび」。入力中ずっと、前に出た足先から入力方向へ円錐の光を出し、
    //   周囲には入力と逆向きの筋、背後にはリボンを伸ばし続ける。
    //   終了時は 0.12 秒で消える。
    public sealed class EntryFx : MonoBehaviour
    {
        public static float EntryEndOnFloor = 0f;
        private CharVisual v; private CharacterBody b; private GuyForm f; private Vector3 dir;
        /// <summary>
        /// born is Time.time at Begin. acc and accS hold fractional spawn counts carried between
        /// frames, so spawn rates stay per second whatever the frame rate.
        /// </summary>
        private float born, acc, accS, accF; private bool ending; private float endAt;
        private MeshRenderer cone, cone2;
        private MaterialPropertyBlock mpb;
        private Transform lf, rf;
        public static bool Ribbon = true;
        public static float EntryRibbonAlpha = 0.9f;
        public static float EntryRibbonW0 = 0.6f, EntryRibbonW1 = 1.05f, EntryRibbonW2 = 0.45f;
        private EntryRibbon rib, rib2;
        /// <summary>
        /// Returns null without creating anything when the visual or body is missing. dir is
        /// normalized here, so callers may pass any non-zero length.
        /// </summary>
        public static EntryFx Begin(CharVisual v, CharacterBody b, GuyForm f, Vector3 dir)
        {
            if (!v || !b) return null;
            var go = new GameObject("MightGuyEntryFx");
            var fx = go.AddComponent<EntryFx>();
            fx.v = v; fx.b = b; fx.f = f; fx.dir = dir.normalized; fx.born = Time.time;
            fx.mpb = new MaterialPropertyBlock();
            fx.lf = v.Bone("l foot"); fx.rf = v.Bone("r foot");
            fx.cone = fx.Part(GuyFx.MAir);
            // A second cone exists only for the Seventh and Eighth forms; other forms draw just
            // the air cone, and LateUpdate checks cone2 before touching it.
            if (f == GuyForm.Eighth) fx.cone2 = fx.Part(GuyFx.MFlame);
            else if (f == GuyForm.Seventh) fx.cone2 = fx.Part(GuyFx.MFlame);
            return fx;
        }
        /// <summary>
        /// Each cone is parented to this object, so destroying the effect object removes its cones
        /// too.
        /// </summary>
        private MeshRenderer Part(Material m)
        {
            var go = new GameObject("c"); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = GuyFx.ConeMesh();
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; return r;
        }
        public void End()
        {
            // Only the first call records endAt, so calling End again does not restart the fade.
            if (!ending) { ending = true; endAt = Time.time; }
            if (rib) rib.End(); if (rib2) rib2.End();
        }
        /// <summary>
        /// Ribbons are also ended here, so they stop even when the object is destroyed without End
        /// having been called.
        /// </summary>
        private void OnDestroy() { if (rib) rib.End(); if (rib2) rib2.End(); }
        private void LateUpdate()
        {
            if (!b || !v) { Destroy(gameObject); return; }
            float elapsed = Time.time - born;
            // Fade-in over 0.06 s times fade-out over 0.12 s. For example, elapsed 0.03 gives 0.5,
            // and 0.06 s after End the second factor is 0.5, so vis reaches 0 at endAt + 0.12.
            float vis = Mathf.Clamp01(elapsed / 0.06f) * (ending ? Mathf.Clamp01(1f - (Time.time - endAt) / 0.12f) : 1f); // 0.12s で消える
            if (ending && vis <= 0f) { Destroy(gameObject); return; }
            Vector3 core = b.corePosition;
            // 入力方向へより前に出ている足先から伸ばす。
            Transform foot = lf; if (rf && (!lf || Vector3.Dot(rf.position - core, dir) > Vector3.Dot(lf.position - core, dir))) foot = rf;
            // With no foot bone the tip falls back to one unit ahead of the core; either way it is
            // pushed a further 0.35 along dir.
            Vector3 tip = (foot ? foot.position : core + dir) + dir * 0.35f;
            var cam = Fx.Cam();
            float fade = cam ? QuadAnim.NearFade(cam.transform.position, tip, 0.4f) : 1f;
            // Mathf.Lerp clamps its weight, so this factor stays between EntryEndOnFloor and 1;
            // with the floor at 0 the cones vanish whenever EndOn returns 0.
            float endOn = fade * Mathf.Lerp(EntryEndOnFloor, 1f, TweenShape.EndOn(dir, 1.8f)); // 入力を向いている時だけ出す
            Quaternion rot = Quaternion.LookRotation(dir);
            // 最初は小さく、0.3秒で75%→115%へ伸ばす。
            float grow = Mathf.Lerp(0.75f, 1.15f, Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / 0.3f)));
            // Width wobbles by 8% at 60 radians per second on top of grow, while the cone length
            // stays fixed at 2.6.
            float pulse = (1f + 0.08f * Mathf.Sin(elapsed * 60f)) * grow;
            cone.transform.SetPositionAndRotation(tip, rot);
            cone.transform.localScale = new Vector3(1.05f * pulse, 1.05f * pulse, 2.6f);
            mpb.SetColor("_TintColor", f == GuyForm.Eighth ? new Color(1f, 0.7f, 0.55f, 0.55f * vis * endOn) : new Color(0.95f, 0.98f, 1f, 0.6f * vis * endOn));
            // The offset grows more negative with elapsed, scrolling the texture along the cone.
            mpb.SetVector("_MainTex_ST", new Vector4(1, 1.5f, 0, -elapsed * 6f));
            cone.SetPropertyBlock(mpb);
            if (cone2)
            {
                // The second cone sits 0.15 behind the first and is wider and longer, so it
                // surrounds the air cone.
                cone2.transform.SetPositionAndRotation(tip - dir * 0.15f, rot);
                cone2.transform.localScale = new Vector3(1.4f, 1.4f, 3.6f) * grow;
                mpb.SetColor("_TintColor", f == GuyForm.Eighth ? new Color(1f, 0.3f, 0.1f, 0.9f * vis * endOn) : new Color(0.55f, 0.82f, 1f, 0.8f * vis * endOn));
                mpb.SetVector("_MainTex_ST", new Vector4(1, 1, 0, -elapsed * 4f));
                cone2.SetPropertyBlock(mpb);
            }

            // After End only the cones keep updating while they fade; no new streaks, ribbon
            // points or strokes are made.
            if (ending) return;

            // right and up form a frame across dir. When dir is nearly vertical its cross product
            // with world up is near zero, so world right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, dir); if (right.sqrMagnitude < 0.01f) right = Vector3.right; right.Normalize();
            Vector3 up = Vector3.Cross(dir, right);
            // 周囲に入力と逆向きの筋を出す。
            acc += Time.deltaTime * 70f;
            // At 70 per second and 60 frames per second each frame adds about 1.17, giving one
            // streak on most frames and two when the carried remainder passes 1.
            while (acc >= 1f)
            {
                acc -= 1f;
                // Offsets in a random direction across dir, 1.1 to 3 units from the core; each
                // streak is drawn along -dir with a length of 4 to 7.
                Vector3 orth = (right * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)).normalized * Random.Range(1.1f, 3.0f);
                bool callout = Random.value < 0.3f; // 黒い筋が混ざる
                float len = Random.Range(4f, 7f);
                // The black streaks, about 30% of them, use a wider width range than the coloured
                // ones.
                GuyFx.Stroke(core + orth + dir * Random.Range(-0.5f, 1.5f), -dir, len,
                    callout ? Random.Range(0.14f, 0.22f) : Random.Range(0.1f, 0.17f),
                    callout ? new Color(0, 0, 0, 1) : (f == GuyForm.Eighth ? new Color(1f, 0.5f, 0.3f, 1f) : new Color(1f, 1f, 1f, 1f)),
                    0.18f, callout, 2f);
            }
            accF += Time.deltaTime * 22f;
            if (Ribbon)
            {
                // The ribbon is made on the first frame it is needed and reused after that. Form
                // None uses the dark air material and a pale colour; other forms use air tinted by
                // their form colour. ER_Boost above 1 picks the bold variants.
                if (!rib) { rib = EntryRibbon.Make(f == GuyForm.None ? (FxLook.ER_Boost > 1f ? GuyFx.MAirDarkBold : GuyFx.MAirDark) : (FxLook.ER_Boost > 1f ? GuyFx.MAirBold : GuyFx.MAir), f == GuyForm.None ? new Color(0.86f, 0.9f, 0.95f, FxLook.ER_Boost > 1f ? 1f : 0.8f) : GuyFx.FormColor(f) * new Color(1f, 1f, 1f, 0.85f)); rib.nearSize = 3f; rib.alpha = FxLook.ER_Alpha; rib.wHead = FxLook.ER_W0; rib.wMid = FxLook.ER_W1; rib.wTail = FxLook.ER_W2; rib.life = FxLook.ER_Life; rib.shoulder = FxLook.ER_Shoulder; rib.peakAt = FxLook.ER_Peak; rib.nearSize = FxLook.ER_Near; rib.headRamp = FxLook.ER_Ramp; rib.flatten = FxLook.ER_Flat; rib.nearOverride = FxLook.ER_NearO; rib.orient = FxLook.ER_Orient; }
                // 芯の筋。
                if (!rib2 && FxLook.ER_CoreAlpha > 0f) { rib2 = EntryRibbon.Make(GuyFx.MAir, f == GuyForm.None ? new Color(1f, 1f, 1f, 1f) : Color.Lerp(GuyFx.FormColor(f), Color.white, 0.5f)); rib2.nearSize = 3f; rib2.alpha = FxLook.ER_CoreAlpha; rib2.wHead = FxLook.ER_W0 * FxLook.ER_CoreW; rib2.wMid = FxLook.ER_W1 * FxLook.ER_CoreW; rib2.wTail = FxLook.ER_W2 * FxLook.ER_CoreW; rib2.life = FxLook.ER_Life * 0.8f; rib2.peakAt = FxLook.ER_Peak; rib2.nearSize = FxLook.ER_Near; rib2.headRamp = FxLook.ER_Ramp; rib2.flatten = FxLook.ER_Flat; rib2.nearOverride = FxLook.ER_NearO; rib2.orient = FxLook.ER_Orient; }
                // The head point trails ER_Back behind the core along dir and ER_Drop below it,
                // and is fed every frame so the ribbons follow the body.
                var headPt = core - dir * FxLook.ER_Back - Vector3.up * FxLook.ER_Drop;
                rib.Feed(headPt);
                if (rib2) rib2.Feed(headPt);
            }
            else
            {
                // Without ribbons, strokes spawn at 18 per second. Each tweens from 0.5 to 1.5
                // units behind the core to a point 2.5 further back.
                accS += Time.deltaTime * 18f;
                while (accS >= 1f)
                {
                    accS -= 1f;
                    Vector3 tail = core - dir * Random.Range(0.5f, 1.5f) + right * Random.Range(-0.4f, 0.4f) + up * Random.Range(-0.4f, 0.4f);
                    var rs = GuyFx.AlongCam(tail, -dir);
                    TweenShape.Play(GuyFx.StrokeMesh(), f == GuyForm.None ? GuyFx.MAirDark : GuyFx.MAir, tail, tail - dir * 2.5f,
                        rs, rs, new Vector3(3.5f, 1.6f, 1f), new Vector3(7.5f, 0.7f, 1f), f == GuyForm.None ? new Color(0.86f, 0.9f, 0.95f, 0.8f) : GuyFx.FormColor(f) * new Color(1f, 1f, 1f, 0.85f), 0.26f, 0.05f, 0.3f, 2f, false, false)
                        ?.UV(Vector2.one, new Vector2(-3f, 0f));
                }
            }
        }
    }
}
