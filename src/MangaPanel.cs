/*
 * Manages pooled, camera-facing hit panels built from six child quads that share MangaHit's static
 * materials. Rent reuses a pooled panel or builds a new one. Play sets its kind, size and spin,
 * then LateUpdate animates every quad each frame purely from the time since Play. When the life
 * ends or no camera is found, Release returns the panel to the pool. Per-quad alpha goes through
 * one shared MaterialPropertyBlock, so the materials themselves are never copied or changed.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace MightGuyMod
{
    // One visual = a pooled GameObject with child quads, billboarded toward the camera.
    public sealed class MangaPanel : MonoBehaviour
    {
        /// <summary>
        /// Count of currently playing panels; Play uses it to throttle big bursts.
        /// </summary>
        public static int Live;
        static readonly Stack<MangaPanel> pool = new Stack<MangaPanel>();
        /// <summary>
        /// Reused for every renderer; Set reads the renderer's block, overwrites _TintColor and
        /// writes it back.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        MeshRenderer burstR, haloR, coreR, flashR, linesR, ringR;

        static MeshRenderer Part(GameObject g, string n, Material m)
        {
            var go = new GameObject(n); go.transform.SetParent(g.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = Fx.QuadMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        public static MangaPanel Rent()
        {
            // Pooled entries whose objects Unity has destroyed test false and are discarded.
            while (pool.Count > 0) { var p = pool.Pop(); if (p) return p; }
            // Part reads the MangaHit materials, so they must exist before building.
            MangaHit.EnsureMats();
            // Kept across scene loads so pooled panels stay reusable.
            var g = new GameObject("MightGuyMangaPanel"); DontDestroyOnLoad(g);
            var m = g.AddComponent<MangaPanel>();
            m.linesR = Part(g, "Lines", MangaHit.FocusLines(false));
            m.ringR = Part(g, "Ring", MangaHit.Shock);
            m.haloR = Part(g, "Halo", MangaHit.Halo(0, false));
            m.burstR = Part(g, "Burst", MangaHit.Burst(0, false));
            m.coreR = Part(g, "Core", MangaHit.Core);
            m.flashR = Part(g, "Flash", MangaHit.Core);
            return m;
        }

        Vector3 point, strike;
        bool big, light, active;
        int variant;
        float born, life, R, spin;

        public void Play(Vector3 p, Vector3 fwd, int v, bool bigHit, bool lightHit, float size, int seed, bool noFlash = false)
        {
            gameObject.SetActive(true);
            active = true; Live++;
            point = p; strike = fwd; variant = v;
            // Live is incremented first, so this panel counts: with six already playing, a seventh
            // big hit shows a regular burst.
            big = bigHit && Live <= 6; // burst pile throttle
            light = lightHit;
            born = Time.time;
            life = big ? 0.30f : (light ? 0.12f : 0.18f);
            // Example: a regular hit with size 1.1 gives R = 0.638; sizes below 0.6 count as 0.6.
            R = (big ? 1.1f : (light ? 0.4f : 0.58f)) * Mathf.Max(0.6f, size);
            // The same seed gives the same roll speed on every client: up to ±10 for big hits and
            // ±24 otherwise.
            spin = ((float)(new System.Random(seed).NextDouble() * 2 - 1)) * (big ? 10 : 24);

            burstR.sharedMaterial = MangaHit.Burst(variant, big);
            haloR.sharedMaterial = MangaHit.Halo(variant, big);
            linesR.sharedMaterial = MangaHit.FocusLines(big);
            linesR.enabled = !light;
            ringR.enabled = big && MangaHit.FinisherRing;
            flashR.enabled = !light && !noFlash;
            coreR.enabled = !noFlash;
            // Positions and fades the quads immediately, so the first rendered frame is already
            // correct.
            LateUpdate();
        }

        void Release()
        {
            // Keeps a double release from decrementing Live twice or pushing the panel twice.
            if (!active) return;
            active = false; Live = Mathf.Max(0, Live - 1);
            gameObject.SetActive(false);
            pool.Push(this);
        }

        /// <summary>
        /// Cubic ease-out: fast at the start, flat near t = 1.
        /// </summary>
        static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t) * (1f - t); }

        void LateUpdate()
        {
            if (!active) return;
            float t = Time.time - born;
            if (t >= life) { Release(); return; }
            var cam = Fx.Cam();
            if (!cam) { Release(); return; }

            Vector3 toCam = cam.transform.position - point; float d = toCam.magnitude;
            // Too close to orient; the previous pose is kept for this frame.
            if (d < 0.01f) return;
            toCam /= d;
            // Shifted toward the camera by min(0.35, 0.3·d).
            transform.position = point + toCam * Mathf.Min(0.35f, d * 0.3f);
            transform.rotation = Quaternion.LookRotation(-toCam, cam.transform.up);
            // distance falloff: fades in past 1.2m, fades out toward 90m
            float falloff = Mathf.Clamp01((d - 1.2f) / 1.3f) * Mathf.Clamp01((90f - d) / 30f);

            float norm = t / life;
            // White hit flash — only for the first few hundredths of a second.
            float flashDur = big ? 0.05f : 0.034f;
            // The flash is visible only while t < flashDur; Lerp clamps its growth factor at 1.05.
            Set(flashR, R * (big ? 1.9f : 1.45f) * Mathf.Lerp(0.85f, 1.05f, t / flashDur), spin * 3f, t < flashDur ? falloff : 0f);
            // Burst swells quickly, then keeps growing slowly over its life.
            float swell = Mathf.Lerp(big ? 0.55f : 0.65f, 1f, Ease(t / (big ? 0.04f : 0.03f))) * (1f + (big ? 0.12f : 0.15f) * Mathf.Clamp01((t - (big ? 0.04f : 0.03f)) / (life - (big ? 0.04f : 0.03f))));
            // Regular bursts stay opaque until 55% of life, then fade to zero at the end; big
            // bursts start fading at 40%.
            float burstA = 1f - Mathf.Clamp01((norm - (big ? 0.4f : 0.55f)) / (big ? 0.6f : 0.45f));
            Set(burstR, R * 2f * swell, spin, burstA * falloff);
            // The squared alpha makes the halo fade faster than the burst.
            Set(haloR, R * 2f * swell, spin, burstA * burstA * falloff);
            Set(coreR, R * 0.8f * Mathf.Lerp(0.55f, 1f, Ease(t / 0.03f)), spin * 2f, (1f - Mathf.Clamp01((norm - 0.25f) / 0.3f)) * falloff);

            // FOCUS LINES: appear on contact, grow outward and fade over the main part of the effect.
            if (linesR.enabled)
            {
                float n = Mathf.Clamp01(t / (life * 0.7f));
                float lsz = R * (big ? 4.2f : 3f) * Mathf.Lerp(0.9f, 1.12f, Ease(n));
                // Fades in over the first 8% of its 0.7·life span, then out from 35% to 100%.
                float la = n < 0.08f ? n / 0.08f : 1f - Mathf.Clamp01((n - 0.35f) / 0.65f);
                Set(linesR, lsz, spin * 0.3f, la * falloff);
            }
            if (ringR.enabled)
            {
                float nr = Mathf.Clamp01(norm / 0.75f);
                // Grows from 0.5 to 1.6 of the burst size over 75% of life while fading with a 1.4
                // power curve.
                Set(ringR, R * 2f * Mathf.Lerp(0.5f, 1.6f, Ease(nr)), 0f, 0.85f * Mathf.Pow(1f - nr, 1.4f) * falloff);
            }
        }

        /// <summary>
        /// The quad is rolled in its own plane and scaled in x and y only; alpha is clamped to [0,
        /// 1].
        /// </summary>
        static void Set(MeshRenderer r, float size, float roll, float alpha)
        {
            var tr = r.transform;
            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.Euler(0f, 0f, roll);
            tr.localScale = new Vector3(size, size, 1f);
            r.GetPropertyBlock(block);
            block.SetColor("_TintColor", new Color(1, 1, 1, Mathf.Clamp01(alpha)));
            r.SetPropertyBlock(block);
        }
    }
}
