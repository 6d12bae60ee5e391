/*
 * Short-lived hit and impact effects, each a sealed FxBase subclass whose Begin override sets life
 * and builds particle bursts and quads through the Fx helpers, sized by data.scale. SparkFx,
 * FlashFx and ShockwaveFx also keep one quad and animate it every LateUpdate from Age, writing its
 * tint through a per-instance MaterialPropertyBlock. SmokeFx does all its work in Begin. Apart
 * from the shared ring material, instances share no state.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    // ======================================================================
    //  CONTACT FX
    //  Warm sparks scatter off the struck enemy, with a hot
    //  camera-facing flash that shrinks and fades out quickly.
    // ======================================================================
    public sealed class SparkFx : FxBase
    {
        private GameObject flash;
        private Renderer flashR;
        /// <summary>
        /// A property block per instance lets each flash fade on its own without changing the Glow
        /// material that other renderers use.
        /// </summary>
        private MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 0.4f;
            // Scale multiplies spark size, speed, the velocity limit and the flash size alike.
            float sc = data.scale;
            var ps = Fx.Particles(transform, Fx.Glow,
                new Color(1.0f, 0.82f, 0.45f), 0.22f * sc, 0.28f, 14f * sc, 60);
            var main = ps.main;
            main.gravityModifier = 0.6f;
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.dampen = 0.25f;
            // The limit grows with scale, so bigger hits still brake their sparks at the same
            // relative speed.
            lim.limit = 3.0f * sc;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode with a velocity scale draws each spark as a streak whose length follows
            // its speed, so streaks shorten as the limit slows them.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.03f;
            r.lengthScale = 1.2f;
            ps.Emit(14);
            // flash
            flash = Fx.Quad(transform, Fx.Glow, "Flash");
            flashR = flash.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
            // Full alpha here makes the flash visible on the first frame, before LateUpdate has
            // run.
            mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, 1f));
            flashR.SetPropertyBlock(mpb);
        }

        private void LateUpdate()
        {
            // The flash is only animated while it still exists.
            if (!flash) return;
            var cam = Fx.Cam();
            // The quad copies the camera rotation so it always faces the viewer.
            if (cam) flash.transform.rotation = cam.transform.rotation;
            // t drops from 1 to 0 over the first 0.16 s of the 0.4 s life; at Age 0.04, t is 0.75.
            float t = Mathf.Clamp01(1f - Age / 0.16f);
            // At t 1 the flash is 0.8 × scale, at t 0.75 about 0.75 × scale, and at t 0 it is 0.44
            // × scale.
            flash.transform.localScale = Vector3.one * 0.8f * data.scale * (0.55f + 0.45f * Mathf.Sqrt(t));
            // Alpha is t squared, so the flash fades faster than it shrinks: 0.56 at t 0.75.
            mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, t * t));
            flashR.SetPropertyBlock(mpb);
            // After 0.16 s the quad is hidden for the rest of the effect's life.
            flash.SetActive(t > 0f);
        }
    }

    // Camera-facing glow flash that widens as it fades.
    public sealed class FlashFx : FxBase
    {
        private GameObject flash;
        private Renderer flashR;
        private MaterialPropertyBlock mpb;
        private Color color;

        protected override void Begin()
        {
            life = 0.3f;
            color = data.color;
            // A color with zero alpha counts as unset and falls back to white; only its RGB is
            // used, because alpha comes from t.
            if (color.a <= 0f) color = Color.white;
            flash = Fx.Quad(transform, Fx.Glow, "Flash");
            flashR = flash.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            if (!flash) return;
            var cam = Fx.Cam();
            if (cam) flash.transform.rotation = cam.transform.rotation;
            float t = Mathf.Clamp01(1f - Age / 0.25f);
            // As t falls from 1 to 0, the size grows from 1.0 to 1.4 × scale.
            flash.transform.localScale = Vector3.one * data.scale * (1.4f - 0.4f * t);
            mpb.SetColor("_TintColor", new Color(color.r, color.g, color.b, t));
            flashR.SetPropertyBlock(mpb);
        }
    }

    // ======================================================================
    //  MAJOR IMPACT FX
    //  Ground shockwave: a ring on a shared additive material expands on a
    //  square-root curve while its alpha fades linearly, plus smoke dust,
    //  a hot core flash, debris and a camera shake.
    // ======================================================================
    public sealed class ShockwaveFx : FxBase
    {
        /// <summary>
        /// One additive ring material is built on first use and reused by every shockwave; it is
        /// rebuilt if it has been destroyed.
        /// </summary>
        private static Material sharedRingMat;
        private GameObject ringObj;
        private Renderer ringR;
        private MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 1.1f;
            float sc = data.scale;
            if (!sharedRingMat) sharedRingMat = Fx.Additive(Fx.Ring);
            ringObj = Fx.Quad(transform, sharedRingMat, "Shockwave");
            ringR = ringObj.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
            // A 90° X rotation lays the quad flat on the ground, just above the origin.
            ringObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.position = data.origin + Vector3.up * 0.15f;
            // flying smoke dust
            var ps = Fx.Particles(transform, Fx.SmokeMat,
                new Color(0.72f, 0.64f, 0.54f, 0.6f), 2.6f, 0.95f, 6f, 30);
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = sc * 0.45f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            // With the transform at identity, the shape rotation alone turns the emission circle
            // horizontal.
            ps.transform.rotation = Quaternion.identity;
            ps.transform.position = data.origin + Vector3.up * 0.6f;
            var main = ps.main;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.gravityModifier = -0.05f;
            var so = ps.sizeOverLifetime;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f));
            // Dust count is scale × 2.2, clamped to 10 to 24; scale 5 gives 11.
            ps.Emit(Mathf.RoundToInt(Mathf.Clamp(sc * 2.2f, 10f, 24f)));
            // Debris count is scale × 1.4, clamped to 6 to 14; scale 8 gives 11.
            Fx.Debris(data.origin, sc * 0.35f, Mathf.RoundToInt(Mathf.Clamp(sc * 1.4f, 6f, 14f)), 7f, 1.0f);
            // hot core flash
            Fx.Particles(transform, Fx.Glow, new Color(1f, 0.85f, 0.55f), sc * 1.1f, 0.18f, 0f, 2).Emit(1);
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
                new Wave { amplitude = 1.1f, frequency = 26f }, 0.32f, 45f, true);
        }

        private void LateUpdate()
        {
            if (!ringObj) return;
            // t reaches 1 at 0.55 s, half the life; at Age 0.1375 the ring is 1.0 × scale at alpha
            // 0.56, then holds at 1.5 × scale with zero alpha.
            float t = Mathf.Clamp01(Age / 0.55f);
            // square-root expansion, linear alpha fade
            ringObj.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.5f, Mathf.Sqrt(t)) * data.scale;
            mpb.SetColor("_TintColor", new Color(1f, 0.88f, 0.62f, (1f - t) * 0.75f));
            ringR.SetPropertyBlock(mpb);
        }
    }

    // ======================================================================
    //  SMOKE PUFF
    //  Bright dust puff with a smoke body and a soft glow core.
    // ======================================================================
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            // A floor of 0.5 keeps the puff visible when the scale is tiny or zero.
            float sc = Mathf.Max(0.5f, data.scale);
            var dust = Fx.Particles(transform, Fx.SmokeMat,
                new Color(0.97f, 0.97f, 0.95f, 0.92f), 1.05f * sc, 0.7f, 2.6f * sc, 40);
            var sh = dust.shape;
            sh.radius = 0.35f * sc;
            var main = dust.main;
            main.gravityModifier = -0.1f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var so = dust.sizeOverLifetime;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f));
            // The multiplier is clamped to 0.7 to 1.5, so the puff has 11 to 24 particles; scale 1
            // gives 16.
            dust.Emit(Mathf.RoundToInt(16f * Mathf.Clamp(sc, 0.7f, 1.5f)));
            Fx.Particles(transform, Fx.Glow, new Color(1f, 1f, 1f, 0.45f), 1.4f * sc, 0.16f, 0f, 2).Emit(1);
        }
    }
}
