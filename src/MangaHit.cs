/*
 * Turns melee contacts into networked comic-style hit panels. On the server, OnHit filters by
 * source prefix and throttles per victim, across all spawns and per attacker. It then packs
 * variant, kind bits, attack speed and a seed into EffectData.genericUInt and spawns Prefab. Each
 * client instance of that prefab runs MangaSpawn.Start, which decodes the same bit layout, rents a
 * MangaPanel, plays Sound and applies hit-stop to the attacker's CharVisual. Prepare must run
 * before any OnHit, because OnHit returns early while Prefab is null. Materials are built lazily
 * by EnsureMats (from MangaPanel.Rent) and FocusMat, partly from two procedural texture
 * generators.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using BepInEx.Configuration;

namespace MightGuyMod
{
    public static class MangaHit
    {
        /// <summary>
        /// Assigned by Prepare; until then OnHit returns without spawning anything.
        /// </summary>
        public static GameObject Prefab;
        // Spawn throttles: per-target gap, global burst window, per-attacker big-hit gap.
        private static readonly Dictionary<HealthComponent, float> lastByTarget = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// A second big hit from the same attacker within BigGap is not dropped; it is downgraded
        /// to a regular panel.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> bigBy = new Dictionary<CharacterBody, float>();
        // sound is separate from visual: M1/M2/R kick share one rate-limited SFX channel per attacker;
        // other sources never get one.
        private static readonly Dictionary<CharacterBody, float> soundBy = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// All in seconds. LightGap replaces TargetGap for Asakujaku sources, Window is the span
        /// counted in recent, and BigGap applies per attacker through bigBy.
        /// </summary>
        public static float TargetGap = 0.10f, Window = 0.10f, BigGap = 0.14f, LightGap = 0.3f;
        /// <summary>
        /// Base hit-stop durations, shortened by HitStop according to attack speed.
        /// </summary>
        public static float HitStopRegular = 0.05f, HitStopBig = 0.10f;
        /// <summary>
        /// Spawn timestamps in arrival order, so expired entries are always at the front and can be
        /// dequeued until the first fresh one.
        /// </summary>
        private static readonly Queue<float> recent = new Queue<float>();
        /// <summary>
        /// Spawns allowed per Window; light sources use a cap of 2 instead, counted against the
        /// same queue.
        /// </summary>
        public static int MaxPerWindow = 5;
        static readonly System.Random rng = new System.Random();
        // Ring default OFF.
        public static bool FinisherRing;

        /// <summary>
        /// Attaches MangaSpawn to the effect prefab, so every spawned effect instance decodes
        /// itself on the client.
        /// </summary>
        public static void Prepare()
        {
            Prefab = Fx.MakeEffect("MightGuyMangaHit", g => g.AddComponent<MangaSpawn>());
        }

        // Called server-side once per contact.
        public static void OnHit(CharacterBody attacker, HealthComponent victim, Vector3 point, string source, bool big)
        {
            // Runs only on the server, with a prefab, both participants and a non-empty source
            // tag.
            if (!NetworkServer.active || !Prefab || !attacker || !victim || string.IsNullOrEmpty(source)) return;

            // Sound is limited to M1., M2. and the exact R.Lotus.kick tag; other R.Lotus tags
            // still get a panel but no sound.
            bool light = source.StartsWith("C.Asakujaku"), sound = source.StartsWith("M1.") || source.StartsWith("M2.") || source == "R.Lotus.kick";
            bool visual = source.StartsWith("M1.") || source.StartsWith("M2.") || source.StartsWith("R.Lotus") || light
                       || source.StartsWith("C8.") || source.StartsWith("C.Sekizo");
            // Any source outside the visual prefixes produces nothing, not even a throttle update.
            if (!visual) return;

            float now = Time.time;
            // With TargetGap 0.10, a victim hit at 1.00 s gets no panel for another hit at 1.06 s,
            // but gets one at 1.12 s.
            if (lastByTarget.TryGetValue(victim, out float lv) && now - lv < (light ? LightGap : TargetGap)) return;
            while (recent.Count > 0 && now - recent.Peek() > Window) recent.Dequeue();
            // With MaxPerWindow 5, a sixth spawn within 0.10 s is dropped. A light hit is dropped
            // once any two spawns, of any source, are already in the window.
            if (recent.Count >= (light ? 2 : MaxPerWindow)) return;
            // Timestamps are recorded only after both checks pass, so rejected hits never extend
            // either throttle.
            lastByTarget[victim] = now; recent.Enqueue(now);
            // Bounds the table, which keeps entries for victims that are gone. Clearing it resets
            // every victim's gap at once.
            if (lastByTarget.Count > 128) lastByTarget.Clear();

            if (big && !light)
            {
                if (bigBy.TryGetValue(attacker, out float bv) && now - bv < BigGap)
                {
                    big = false;
                }
                else bigBy[attacker] = now;
            }

            // Light hits are never big, even when the caller passes big.
            if (light) big = false;
            if (sound)
            {
                // The 0.07 s per-attacker gap removes only the sound bit; the panel still spawns.
                if (soundBy.TryGetValue(attacker, out float sv) && now - sv < 0.07f) sound = false; else soundBy[attacker] = now;
            }
            // Aim at the torso.
            CharacterBody tb = victim ? victim.body : null;
            // Pulls the contact 35% toward the body core, then lifts its height. Example: foot y
            // 0, core y 1.0, radius 1, contact y 0.5. The lerp gives y 0.675, and the floor is
            // min(1.3, 1.5) = 1.3, so y becomes 1.3.
            if (tb)
            {
                Vector3 center = tb.corePosition;
                point = Vector3.Lerp(point, center, 0.35f);
                point.y = Mathf.Max(point.y, Mathf.Min(attacker.footPosition.y + 1.3f, center.y + 0.5f * tb.radius));
            }
            // Radius 1 gives 1.1, radius 0 gives 0.85 clamped to 0.9, radius 4 gives 1.85 clamped
            // to 1.6, and a missing body counts as radius 1.
            float displayScale = Mathf.Clamp(0.85f + 0.25f * (tb ? tb.radius : 1f), 0.9f, 1.6f);
            // On the client, the finisher bit becomes noFlash, which hides the flash and core
            // quads.
            bool finisher = source.StartsWith("M2.DynamicEntry");
            // variant, kind flags, attack speed and panel seed packed into one value
            uint flags = (uint)(rng.Next(3)
                      | (big ? 4u : 0u)
                      | (light ? 8u : 0u)
                      | (sound ? 16u : 0u)
                      | (finisher ? 32u : 0u)
                      | (uint)Mathf.Clamp(Mathf.RoundToInt(attacker.attackSpeed * 20f), 1, 255) << 8
                      | (uint)rng.Next(65536) << 16);
            // flags layout: bits 0-1 hold variant 0-2, then bit 2 big, bit 3 light, bit 4 sound,
            // bit 5 finisher. Bits 8-15 hold attackSpeed×20 clamped to 1-255 (1.5 gives 30), and
            // bits 16-31 hold a random panel seed. MangaSpawn.Start decodes with the same masks,
            // so any change must be mirrored there.
            var ed = new EffectData { origin = point,
                rotation = Util.QuaternionSafeLookRotation(point - attacker.corePosition),
                scale = displayScale,
                genericUInt = flags };
            // Lets clients resolve the attacker's object, which they need to apply hit-stop.
            ed.SetNetworkedObjectReference(attacker.gameObject);
            EffectManager.SpawnEffect(Prefab, ed, true);
            if (Tuning.Verbose.Value) Plugin.Log.LogInfo($"MIGHTGUY_MANGA src={source} big={big} light={light} sound={sound}");
        }

        // hit-stop shortens with the square root of attack speed.
        public static float HitStop(bool big, float aspd)
        {
            // Example: a big hit at attack speed 4 gives 0.10/2 = 0.05 s. Speeds below 1 count as
            // 1, so the result never exceeds the base value.
            return (big ? HitStopBig : HitStopRegular) / Mathf.Sqrt(Mathf.Max(1f, aspd));
        }

        /// <summary>
        /// ZTest Always draws the panel over world geometry; the render queue alone orders the
        /// layers. A null texture falls back to Fx.Soft.
        /// </summary>
        public static Material Mat(Texture t, int queue)
        {
            var m = Fx.Transparent(false);
            m.mainTexture = t ? t : Fx.Soft;
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// Big hits always use the F sheet whatever the variant; any variant other than 1 or 2 uses
        /// sheet 0.
        /// </summary>
        public static Material Burst(int v, bool big) { return big ? burstF : v == 2 ? burst2 : v == 1 ? burst1 : burst0; }
        public static Material Halo(int v, bool big) { return big ? haloF : v == 2 ? halo2 : v == 1 ? halo1 : halo0; }
        public static Material Core { get { return core; } }

        public static Material Shock { get { return shock; } }

        /// <summary>Directional focus-line strokes; a denser set for big hits.</summary>
        public static Material FocusLines(bool big) { return big ? linesBig : lines; }

        /// <summary>
        /// Null until EnsureMats runs; focus is built separately by FocusMat.
        /// </summary>
        static Material burst0, burst1, burst2, burstF, halo0, halo1, halo2, haloF, core, shock, lines, linesBig, focus;

        // Radial speed-line sheet: tapered spokes starting past an inner radius, black core with a white halo.
        static Texture2D Lines(int spokes, float inner, int seed)
        {
            // The 256² sheet is mapped to u, v in [-1, 1]; pixels outside the unit circle stay
            // transparent.
            const int N = 256;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[N * N];
            var sr = new System.Random(seed);
            // per-spoke geometry: jittered angle, angular half-width, start radius
            float[] a = new float[spokes], hw = new float[spokes], r0 = new float[spokes];
            for (int s = 0; s < spokes; s++)
            {
                // Spoke s sits at (s + up to 0.7)/spokes of a full turn, so the jitter keeps each
                // spoke inside its own slot.
                a[s] = (s + (float)sr.NextDouble() * 0.7f) / spokes * Mathf.PI * 2f;
                hw[s] = 0.010f + (float)sr.NextDouble() * 0.018f;
                r0[s] = inner + (float)sr.NextDouble() * 0.12f;
            }
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                float rad = Mathf.Sqrt(u * u + v * v);
                if (rad > 1f) { px[y * N + x] = new Color(0, 0, 0, 0); continue; }
                float th = Mathf.Atan2(v, u); if (th < 0f) th += Mathf.PI * 2f;
                float best = 0f, outer = 0f;
                for (int s = 0; s < spokes; s++)
                {
                    // DeltaAngle handles wrap-around, so a spoke near 0 rad still matches pixels
                    // just below 2π.
                    float d = Mathf.Abs(Mathf.DeltaAngle(th * Mathf.Rad2Deg, a[s] * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                    if (rad < r0[s]) continue;
                    // width grows with distance: tapered, not straight needles
                    float f = Mathf.Clamp01((rad - r0[s]) / (1f - r0[s]));
                    // w is an angular half-width: it widens with distance past r0 and is divided
                    // by the radius so spokes do not fan out too fast. Example: hw 0.02 at rad 1,
                    // f 1 gives w 0.02 rad.
                    float w = hw[s] * Mathf.Pow(f, 0.7f) / Mathf.Max(0.2f, rad);
                    // Solid within w, then falls to zero over a soft band of w·0.35 + 0.002.
                    best = Mathf.Max(best, 1f - Mathf.Clamp01((d - w) / (w * 0.35f + 0.002f)));
                    // thin halo around each spoke
                    outer = Mathf.Max(outer, 1f - Mathf.Clamp01((d - w * 1.9f) / (w * 0.6f + 0.003f)));
                }
                // Alpha is full up to radius 0.9 and reaches zero at the rim.
                float edgeFade = 1f - Mathf.Clamp01((rad - 0.9f) / 0.1f);
                float alpha = Mathf.Max(best, outer * 0.85f) * edgeFade;
                float k = best > 0.5f ? 0f : 1f; // black on the spoke, white on the halo
                px[y * N + x] = new Color(k, k, k, alpha);
            }
            // Apply(true) rebuilds the mip chain from the drawn level.
            tex.SetPixels(px); tex.Apply(true);
            return tex;
        }

        /// <summary>Tapered manga strokes clustered around two or three directions:
        /// black core with a white rim, thin at both ends.</summary>
        public static Texture2D Strokes(int count, float inner, int seed)
        {
            const int N = 256;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[N * N];
            var sr = new System.Random(seed);
            float[] a = new float[count], start = new float[count],
                    halfWidth = new float[count], end = new float[count];
            // 2-3 anchor directions
            int anchorCount = 2 + sr.Next(2); float[] anchors = new float[anchorCount];
            // Anchor k sits at (k + up to 0.5)/anchorCount of a full turn.
            for (int k = 0; k < anchorCount; k++) anchors[k] = (k + (float)sr.NextDouble() * 0.5f) / anchorCount * Mathf.PI * 2f;
            for (int s = 0; s < count; s++)
            {
                // Strokes are dealt round-robin across the anchors, each spread within ±0.375 rad.
                a[s] = anchors[s % anchorCount] + ((float)sr.NextDouble() - 0.5f) * 0.75f;
                // half-width
                halfWidth[s] = 0.009f + (float)sr.NextDouble() * 0.009f;
                // stroke start and end along its direction
                start[s] = inner + (float)sr.NextDouble() * 0.1f;
                // Lengths run 0.28–0.40, capped at 0.98 so a stroke cannot reach the sheet edge.
                end[s] = Mathf.Min(0.98f, start[s] + 0.28f + (float)sr.NextDouble() * 0.12f);
            }
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float xf = (x + 0.5f) / N * 2f - 1f, yf = (y + 0.5f) / N * 2f - 1f;
                float ink = 0f, rim = 0f;
                for (int s = 0; s < count; s++)
                {
                    float ux = Mathf.Cos(a[s]), uy = Mathf.Sin(a[s]);
                    // w is the distance along the stroke direction, and l is the perpendicular
                    // distance from its axis.
                    float w = xf * ux + yf * uy;
                    float l = Mathf.Abs(-xf * uy + yf * ux);
                    // The 0.02 margin past each end lets the soft edge finish.
                    if (w < start[s] - 0.02f || w > end[s] + 0.02f) continue;
                    float f = Mathf.Clamp01((w - start[s]) / (end[s] - start[s]));
                    // thin at both ends, slightly heavier toward the tail
                    float half = halfWidth[s] * Mathf.Pow(Mathf.Sin(Mathf.PI * f), 0.75f) * (0.75f + 0.25f * f);
                    ink = Mathf.Max(ink, 1f - Mathf.Clamp01((l - half) / 0.006f));
                    // The rim band starts 0.009 beyond the ink edge and fades over the same 0.006.
                    rim = Mathf.Max(rim, 1f - Mathf.Clamp01((l - half - 0.009f) / 0.006f));
                }
                float alpha = Mathf.Max(ink, rim * 0.9f);
                float k = ink > 0.5f ? 0f : 1f;
                px[y * N + x] = new Color(k, k, k, alpha);
            }
            tex.SetPixels(px); tex.Apply(true);
            return tex;
        }

        public static void EnsureMats()
        {
            // Authored sheets from the Manga asset folder; focus strokes are generated.
            Texture2D T(string n)
            {
                // Media.Texture caches its results, so these wrap and aniso settings change the
                // shared cached texture.
                var t = Media.Texture("Manga/" + n + ".png");
                if (t) { t.wrapMode = TextureWrapMode.Clamp; t.anisoLevel = 4; }
                return t;
            }
            // core doubles as the built flag, since Mat never returns null.
            if (core) return;
            burst0 = Mat(T("burst0"), 3104); burst1 = Mat(T("burst1"), 3104);
            burst2 = Mat(T("burst2"), 3104); burstF = Mat(T("burstF"), 3104);
            halo0 = Mat(T("burst0_halo"), 3103); halo1 = Mat(T("burst1_halo"), 3103);
            halo2 = Mat(T("burst2_halo"), 3103); haloF = Mat(T("burstF_halo"), 3103);
            core = Mat(T("core"), 3106); shock = Mat(T("shock"), 3102);
            // Fixed seeds make the stroke sheets identical on every run and client.
            lines = Mat(Strokes(9, 0.55f, 3), 3101);
            linesBig = Mat(Strokes(13, 0.5f, 7), 3101);
        }

        public static Material FocusMat()
        {
            // Built on first call and reused afterwards.
            if (!focus) focus = Mat(Lines(44, 0.5f, 23), 3100); // spokes, inner, seed
            return focus;
        }

        static readonly Queue<float> sounds = new Queue<float>();
        public static void Sound(Vector3 p, bool big)
        {
            // Uses unscaled time, unlike OnHit, so the limit holds whatever the game time scale
            // is.
            float now = Time.unscaledTime;
            while (sounds.Count > 0 && now - sounds.Peek() > 0.1f) sounds.Dequeue();
            // At most 3 sounds in any 0.1 s across all attackers; extra requests are silently
            // skipped.
            if (sounds.Count >= 3) return;
            sounds.Enqueue(now);
            // Regular hits avoid repeating the previous variant.
            int pick;
            string key;
            // Big hits pick MFin0 or MFin1 and leave lastRegular untouched.
            if (big) { key = "MFin" + rng.Next(2); }
            else { pick = rng.Next(4); if (pick == lastRegular) pick = (pick + 1 + rng.Next(3)) % 4; lastRegular = pick; key = "MHit" + pick; }
            Snd.SfxAt(key, p);
        }
        /// <summary>
        /// -1 means no regular hit has played yet, so the first pick is never shifted.
        /// </summary>
        static int lastRegular = -1;
    }

    // Client side: unpacks the effect flags into a panel, a sound and the attacker's hit-stop.
    public sealed class MangaSpawn : MonoBehaviour
    {
        /// <summary>
        /// Runs once per spawned effect. The panel comes from a separate pool, so destroying this
        /// object does not cut it short.
        /// </summary>
        void Start()
        {
            var ec = GetComponent<EffectComponent>();
            EffectData data = ec ? ec.effectData : null;
            if (data != null)
            {
                try
                {
                    uint flags = data.genericUInt;
                    bool big = (flags & 4u) != 0u, light = (flags & 8u) != 0u, sound = (flags & 16u) != 0u;
                    // Reverses the ×20 packing: 30 decodes to 1.5.
                    float aspd = Mathf.Max(0.05f, ((flags >> 8) & 255u) / 20f);
                    // The seed is the top 16 bits; the finisher bit is passed as noFlash.
                    MangaPanel.Rent().Play(data.origin, data.rotation * Vector3.forward, (int)(flags & 3u), big, light, data.scale, (int)(flags >> 16), (flags & 32u) != 0u);
                    if (sound) MangaHit.Sound(data.origin, big);
                    GameObject owner = data.ResolveNetworkedObjectReference();
                    CharVisual vis = CharVisual.Find(owner ? owner.GetComponent<CharacterBody>() : null);
                    // Light hits get a panel and maybe a sound, but never hit-stop.
                    if (vis && !light)
                    {
                        float stop = MangaHit.HitStop(big, aspd);
                        vis.HitStop(stop);
                        // The same duration pauses the attacker's Gest, when one is present.
                        if (vis.Gest != null) vis.Gest.Pause(stop);
                    }
                }
                catch (Exception e)
                {
                    // A failure is only logged; the object is still destroyed below.
                    Plugin.Log.LogWarning("MIGHTGUY_MANGA " + e.Message);
                }
            }
            Destroy(gameObject);
        }
    }
}
