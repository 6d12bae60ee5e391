/*
 * Builds and plays the character's visual effects from static helpers. Textures, materials and
 * meshes are generated on first use and cached in static fields and string-keyed dictionaries.
 * Three particle pools (steam, spark, dust) are fed one particle at a time through EmitC, and the
 * composite effects stack QuadAnim and TweenShape animations, particle bursts, ground crack decals
 * and camera shake on top of them. Most effect methods resolve a tint with FormColor, then emit
 * around a CharacterBody or the world positions and directions they are given. Prepare must run
 * before anything that passes Burst or Impact to Fx.Local, and Prewarm can be called up front so
 * the lazy assets are not built mid-fight. Crack decals and Ghost afterimages live in bounded
 * pools of 16 and 10 objects that are reused and never destroyed.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using R2API;

namespace MightGuyMod {
  /// <summary>角色的全部视觉特效：程序生成的纹理与网格、粒子池、冲击环、地裂贴花、残影与各招式的爆发效果。</summary>
  public static class GuyFx {
    /// <summary>
    /// Assigned only in Prepare from Fx.MakeEffect. GateBurst, SixthCue, LocalBurst, HirudoraBlast
    /// and NightImpact hand Burst or Impact to Fx.Local, so Prepare has to run before any of them
    /// or they pass null.
    /// </summary>
    public static GameObject PressureWave, Impact, Burst;

    /// <summary>
    /// Tint per form: Eighth gives red-orange, Seventh pale blue, and every other value falls
    /// through to near-white. The base form and any unlisted value therefore look the same.
    /// </summary>
    public static Color FormColor(GuyForm f) {
      return f == GuyForm.Eighth ? new Color(1f, 0.22f, 0.12f)
           : f == GuyForm.Seventh ? new Color(0.62f, 0.86f, 1f)
           : new Color(0.92f, 0.95f, 0.9f);
    }

    /// <summary>
    /// Float overload for callers that carry a numeric key instead of a GuyForm. The thresholds are
    /// tested from the top down: a key of 17 gets the extra light-blue band, 8 gets red (&gt;=
    /// 7.5), 7 and 6.6 get pale blue (&gt;= 6.5), and anything below 6.5 gets near-white.
    /// </summary>
    public static Color FormColor(float key) {
      if (key >= 16.5f) return new Color(0.7f, 0.9f, 1f);
      if (key >= 7.5f) return new Color(1f, 0.25f, 0.12f);
      if (key >= 6.5f) return new Color(0.62f, 0.86f, 1f);
      return new Color(0.93f, 0.95f, 0.92f);
    }

    /// <summary>
    /// Call once during setup. Each lambda attaches PressureWaveFx, ImpactFx or BurstFx to the
    /// object that Fx.MakeEffect creates.
    /// </summary>
    public static void Prepare() {
      PressureWave = Fx.MakeEffect("MightGuyPressureWave", go => go.AddComponent<PressureWaveFx>());
      Impact = Fx.MakeEffect("MightGuyImpact", go => go.AddComponent<ImpactFx>());
      Burst = Fx.MakeEffect("MightGuyBurst", go => go.AddComponent<BurstFx>());
    }

    // ---- 纹理 ----
    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    /// <summary>
    /// Every lazy getter below tests its field with Unity's implicit bool, which is false for null
    /// and also for destroyed objects. An asset destroyed on a scene unload is therefore rebuilt on
    /// its next access instead of being returned dead.
    /// </summary>
    static Texture2D streak, band, flame, petal;
    /// <summary>
    /// Shared particle pools, one each for steam, sparks and dust. Every particle this class emits
    /// goes through one of them via EmitC.
    /// </summary>
    static ParticleSystem steam, spark, dust;
    static Material airRing, airInk;
    static Material fanMat, colMat, softAdd, streakMat, ringMat, nightMat;
    /// <summary>
    /// warmed makes Prewarm run only once. nightPhase is advanced by NightTrail and keeps its value
    /// between calls, so the flame spiral continues across frames instead of restarting.
    /// </summary>
    static bool warmed;
    static float nightPhase;
    static Texture2D crackTex;
    static Material crackMat;
    static Texture2D wispTex;
    static Material wispMat;
    static Texture2D airTex, inkTex, tornTex, bandTex, glassTex, grayFlame, furTex, smoothStreakTex, puffTex;
    static Material distort;
    static bool distortTried;
    static Material volRim, volBody, volGap, volDragonBody, volDragonRim, volShade;
    static Texture2D stripeTex;
    static Material volStripe;
    static Texture2D vapTex;
    /// <summary>
    /// Pools for afterimages and crack decals. Entries are reused and never removed; Afterimage
    /// caps the first at 10 and Crack caps the second at 16.
    /// </summary>
    static readonly List<Ghost> ghosts = new List<Ghost>();
    static readonly List<CrackDecal> cracks = new List<CrackDecal>();
    /// <summary>
    /// Mesh and material caches keyed by strings built from the shape parameters, so equal
    /// parameters share one asset.
    /// </summary>
    static readonly Dictionary<string, Mesh> shapeMeshes = new Dictionary<string, Mesh>();
    static readonly Dictionary<string, Material> shapeMats = new Dictionary<string, Material>();
    /// <summary>
    /// SeventhSteam picks from this list uniformly, so repeated names carry more weight. Each upper
    /// arm, each clavicle and spine1 has a 2-in-11 chance, while spine has only 1 in 11.
    /// </summary>
    static readonly string[] SteamBones = { "l upperarm", "r upperarm", "l clavicle", "r clavicle", "spine1", "spine1", "spine", "l upperarm", "r upperarm", "l clavicle", "r clavicle" };

    /// <summary>
    /// Public tuning values read at call time. Crack skips ground steeper than CrackMaxSlope
    /// degrees, multiplies the requested size by CrackGrow and caps it at CrackMaxSize.
    /// SeventhSteam spawns WispRate wisps per second at WispAlpha opacity. FlickerUp draws
    /// FlickerStreaks strokes with widths between FlickerW0 and FlickerW1. SekizoOne scales its
    /// beam by SekizoBig, PressureBlast adds its distortion dome only when BlastBubble is set, and
    /// FanFlames scales its puffs by FlameSize.
    /// </summary>
    public static float CrackMaxSlope = 35f;
    public static float CrackMaxSize = 13f;
    public static float CrackGrow = 1.55f;
    public static float WispRate = 15f;
    public static float DropRate = 0f;
    public static float WispAlpha = 0.4f;
    public static int FlickerStreaks = 22;
    public static float FlickerW0 = 0.035f;
    public static float FlickerW1 = 0.08f;
    public static float SekizoBig = 0.8f;
    public static bool BlastBubble = false;
    public static float FlameSize = 1f;

    /// <summary>
    /// Horizontal streak. The alpha is sin² across v, so it peaks on the middle row; it is
    /// multiplied by u^1.5, which brightens toward the right, and by 1 - u^12, which cuts it off
    /// near the end. On the middle row u=0.5 gives about 0.35, and u=0.95 gives about 0.43 because
    /// 0.95^12 already removes about 54%.
    /// </summary>
    public static Texture2D Streak {
      get {
        if (!streak) streak = Tex(64, 16, (u, v) =>
          Mathf.Pow(Mathf.Sin(v * Mathf.PI), 2f) * Mathf.Pow(u, 1.5f)
          * (1f - Mathf.Pow(u, 12f)));
        return streak;
      }
    }
    /// <summary>
    /// Alpha rises as v³ toward the top and fades out in the top tenth. A product of two sines
    /// along u modulates it by up to ±25%, and u^0.7 takes the left edge to zero.
    /// </summary>
    public static Texture2D Band {
      get {
        if (!band) band = Tex(128, 64, (u, v) => {
          float a = Mathf.Pow(v, 3f) * (1f - St(0.9f, 1f, v));
          float flow = 0.75f + 0.25f * Mathf.Sin(u * 61f + v * 7f) * Mathf.Sin(u * 23f);
          return Mathf.Clamp01(a * flow * 1.4f) * Mathf.Pow(u, 0.7f);
        });
        return band;
      }
    }
    /// <summary>平滑二维噪声（双线性插值格点，格点值哈希固定）。</summary>
    static float[,] noiseG;
    /// <summary>
    /// Value noise over a fixed 33x33 lattice seeded with 11, filled on first use, so every texture
    /// built from it is identical from run to run. Because x0+1 must stay within 32, cells may be
    /// at most 32. The smoothstep weights soften the cell borders. Example: with cells=16 and u=1,
    /// x is 16, x0 is clamped to 15 and fx becomes 1, so the result is exactly lattice column 16.
    /// </summary>
    static float N2(float u, float v, int cells) {
      if (noiseG == null) {
        var r = new System.Random(11); noiseG = new float[33, 33];
        for (int a = 0; a < 33; a++) for (int b = 0; b < 33; b++) noiseG[a, b] = (float)r.NextDouble();
      }
      float x = u * cells, y = v * cells;
      int x0 = Mathf.Clamp((int)x, 0, cells - 1), y0 = Mathf.Clamp((int)y, 0, cells - 1);
      float fx = St(0f, 1f, x - x0), fy = St(0f, 1f, y - y0);
      return Mathf.Lerp(Mathf.Lerp(noiseG[x0, y0], noiseG[x0 + 1, y0], fx),
                        Mathf.Lerp(noiseG[x0, y0 + 1], noiseG[x0 + 1, y0 + 1], fx), fy);
    }
    /// <summary>合成火焰：柔和噪声 + 竖直衰减 + 两侧收窄。</summary>
    public static Texture2D Flame {
      get {
        if (!flame) flame = Tex(128, 64, (u, v) => {
          // u * 2 % 1 repeats the 32-cell layer twice across the width, which doubles the density
          // of the fine detail along u.
          float n = N2(u, v, 16) * 0.6f + N2(u * 2f % 1f, v, 32) * 0.4f; // 大尺度身形 + 小尺度舌痕
          // The flame fades in over the lower 55% of v and out over the top 18%. Along u it
          // narrows over the first 35% and the last 10%.
          float a = St(0f, 0.55f, v) * (1f - St(0.82f, 1f, v));
          float edge = St(0f, 0.35f, u) * (1f - St(0.9f, 1f, u));
          return Mathf.Clamp01(a * edge * (0.35f + n * 1.1f) * 1.3f);
        });
        return flame;
      }
    }
    public static Texture2D Petal {
      get {
        // Elliptical blob centred slightly low at v=0.45. Weighting dx by 1.6 makes it narrower
        // than it is tall. The noise jitters the radius by ±0.25 to rag the edge and scales the
        // inside between 0.6 and 1.1.
        if (!petal) petal = Tex(64, 64, (u, v) => {
          float dx = u - 0.5f, dy = v - 0.45f; float r = Mathf.Sqrt(dx * dx * 1.6f + dy * dy) * 2f;
          float noise = N2(u, v, 8);
          return Mathf.Clamp01((1f - St(0.35f, 1f, r + (noise - 0.5f) * 0.5f)) * (0.6f + 0.5f * noise));
        });
        return petal;
      }
    }
    /// <summary>
    /// Smoothstep with no guard on the span. Every call in this file passes two distinct edges; SS
    /// further down is the guarded variant.
    /// </summary>
    static float St(float e0, float e1, float x) {
      float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3f - 2f * t);
    }
    /// <summary>
    /// White texture whose alpha is f(u,v). Dividing by (w-1) makes u and v run exactly from 0 at
    /// the first pixel to 1 at the last. Apply(true) builds the mipmaps; wrap is clamped here, and
    /// TexU later changes it per axis.
    /// </summary>
    static Texture2D Tex(int w, int h, Func<float, float, float> f) {
      var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
      var px = new Color[w * h];
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        px[y * w + x] = new Color(1, 1, 1, f(x / (w - 1f), y / (h - 1f)));
      t.SetPixels(px); t.Apply(true); return t;
    }

    /// <summary>
    /// The cache is keyed only by key, so a second call with the same key but a different texture
    /// or add flag returns the first material. A destroyed cached material fails the &amp;&amp; m
    /// test and is recreated.
    /// </summary>
    public static Material Mat(string key, Texture tex, bool add) {
      if (mats.TryGetValue(key, out var m) && m) return m;
      m = add ? Fx.Additive(tex) : Fx.AlphaTex(tex);
      return mats[key] = m;
    }

    /// <summary>
    /// Steam pool built through Fx.Pool on first access. The gradient is given as alternating
    /// time/colour pairs: it starts transparent, peaks at 0.55 alpha at 15% of the lifetime and
    /// fades out, so each puff appears and vanishes softly.
    /// </summary>
    static ParticleSystem Steam {
      get {
        if (!steam) steam = Fx.Pool("MightGuySteam",
          Fx.Soft3D(Fx.AlphaTex(Fx.Cloud), 1.2f, -1, true), 600, -0.15f, 1.2f,
          AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1.6f),
          Fx.Grad(new object[] { 0f, new Color(1, 1, 1, 0), 0.15f, new Color(1, 1, 1, 0.55f), 1f, new Color(1, 1, 1, 0) }));
        return steam;
      }
    }

    /// <summary>
    /// Once the pool exists, its renderer switches to stretched billboards. Each spark then
    /// elongates along its velocity, and velocityScale ties the extra length to its speed.
    /// </summary>
    static ParticleSystem Spark {
      get {
        if (!spark) {
          spark = Fx.Pool("MightGuySpark", Fx.Additive(Fx.Soft), 500, 0.2f, 2.5f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.2f),     // 溅射/光点：速度方向拉长
            Fx.Grad(new object[] { 0f, new Color(1, 1, 1, 1), 1f, new Color(1, 1, 1, 0) }));
          var r = spark.GetComponent<ParticleSystemRenderer>();
          r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.04f; r.lengthScale = 1.5f;
        }
        return spark;
      }
    }

    /// <summary>
    /// Built the same way as Steam, but with a warm grey gradient that peaks at 0.5 alpha at 10% of
    /// the lifetime.
    /// </summary>
    static ParticleSystem Dust {
      get {
        if (!dust) dust = Fx.Pool("MightGuyDust",
          Fx.Soft3D(Fx.AlphaTex(Fx.Cloud), 0.8f, -1, true), 300, -0.02f, 3f,
          AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.8f),
          Fx.Grad(new object[] { 0f, new Color(0.75f, 0.7f, 0.62f, 0), 0.1f, new Color(0.75f, 0.7f, 0.62f, 0.5f), 1f, new Color(0.75f, 0.7f, 0.62f, 0) }));
        return dust;
      }
    }

    /// <summary>
    /// Emits one particle with an explicit position, velocity, size, lifetime and colour; the
    /// colour passes through Fx.Enc first. A missing pool turns the call into a no-op. A random
    /// rotation keeps repeated puffs from lining up.
    /// </summary>
    static void EmitC(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c) {
      if (!ps) return;
      var ep = new ParticleSystem.EmitParams { position = p, velocity = v, startSize = size, startLifetime = life, startColor = Fx.Enc(c), rotation = UnityEngine.Random.Range(0f, 360f) };
      ps.Emit(ep, 1);
    }

    // ---- 冲击点：缩放爆发 + 射线/喷溅 + 烟尘圈 ----

    public static void PushOff(CharacterBody b, Vector3 dir, GuyForm f) {
      // Dust is kicked out only when grounded: 16 puffs within 0.6 of the feet, each moving at
      // -dir*5 plus a random outward and upward spread.
      if (!b) return;
      Vector3 foot = b.footPosition;
      bool ground = b.characterMotor && b.characterMotor.isGrounded;
      Color c = FormColor(f);
      if (ground) {
        for (int i = 0; i < 16; i++) {
          var xy = UnityEngine.Random.insideUnitCircle;
          EmitC(Dust, foot + new Vector3(xy.x, 0.1f, xy.y) * 0.6f,
            -dir * 5f + new Vector3(xy.x, 0.4f, xy.y) * 3.5f, UnityEngine.Random.Range(0.9f, 1.6f), UnityEngine.Random.Range(0.4f, 0.7f), new Color(0.8f, 0.76f, 0.7f, 0.65f));
        }
      }
      // 地面：脚下冲击环；空中：沿速度方向的冲击环
      if (ground)
        QuadAnim.Play(RingMat, foot + Vector3.up * 0.15f, foot + Vector3.up * 0.15f,
          Vector3.one * 0.6f, Vector3.one * 4.2f, Quaternion.Euler(90f, 0, 0), false, new Color(c.r, c.g, c.b, 0.75f), 0.3f);
      else
        QuadAnim.Play(RingMat, b.corePosition - dir * 0.6f, b.corePosition - dir * 1.4f,
          Vector3.one * 0.5f, Vector3.one * 3.4f, Quaternion.LookRotation(dir), false, new Color(c.r, c.g, c.b, 0.7f), 0.28f);
      // Forms that cast to 0 get 8 sparks and every other form gets 16. The six steam puffs that
      // follow are also only for non-zero forms.
      int n = (int)f == 0 ? 8 : 16;
      for (int i = 0; i < n; i++) EmitC(Spark, b.corePosition - dir * 0.4f + UnityEngine.Random.insideUnitSphere * 0.5f, -dir * UnityEngine.Random.Range(8f, 18f) + UnityEngine.Random.insideUnitSphere * 3f, 0.12f, 0.22f, c);
      if ((int)f != 0) for (int i = 0; i < 6; i++) EmitC(Steam, b.corePosition + UnityEngine.Random.insideUnitSphere * 0.4f, (-dir) * 3f + UnityEngine.Random.insideUnitSphere, 0.9f, 0.5f, new Color(c.r, c.g, c.b, 0.7f));
    }

    /// <summary>空中 step：墨线环 + 白环 + 形态色环 + 火花。</summary>
    public static void AirStepRing(CharacterBody b, Vector3 dir, GuyForm f) {
      // All three rings play just above the core and drift backward along -dir. The black ink ring
      // grows largest (4.8), so it reads as an outline around the white ring (4.5) and the smaller
      // form-coloured ring (2.6), which also ends sooner at 0.22 s.
      if (!b) return;
      var c = FormColor(f);
      var c0 = b.corePosition + Vector3.up * 0.2f;
      QuadAnim.Play(AirInk, c0, c0 - dir * 0.6f,
        Vector3.one * 0.6f, Vector3.one * 4.8f, Quaternion.LookRotation(dir), false, new Color(0, 0, 0, 0.9f), 0.34f);
      QuadAnim.Play(AirRing, c0, c0 - dir * 0.6f,
        Vector3.one * 0.5f, Vector3.one * 4.5f, Quaternion.LookRotation(dir), false, new Color(1, 1, 1, 1f), 0.34f);
      QuadAnim.Play(AirRing, c0, c0 - dir * 0.3f,
        Vector3.one * 0.3f, Vector3.one * 2.6f, Quaternion.LookRotation(dir), false, new Color(c.r, c.g, c.b, 1f), 0.22f);
      for (int i = 0; i < 12; i++) EmitC(Spark, c0 + UnityEngine.Random.insideUnitSphere * 0.3f,
        -dir * UnityEngine.Random.Range(10f, 20f) + UnityEngine.Random.insideUnitSphere * 5f, 0.12f, 0.2f, c);
    }
    // 空气环总是画在最上层
    static Material AirRing {
      // ZTest Always makes the ring draw through scene geometry. Its queue of 3200 sorts after
      // AirInk's 3199, so during a step the white ring is drawn over the black one.
      get {
        if (!airRing) {
          airRing = Fx.Additive(Fx.Ring);
          airRing.SetInt("_ZTest", (int)CompareFunction.Always);
          airRing.renderQueue = 3200;
        }
        return airRing;
      }
    }
    static Material AirInk {
      get {
        if (!airInk) {
          airInk = Fx.AlphaTex(Fx.Ring);
          airInk.SetInt("_ZTest", (int)CompareFunction.Always);
          airInk.renderQueue = 3199;
        }
        return airInk;
      }
    }

    /// <summary>起跑：地面才有尘云和脚下冲击环，火花总是有。</summary>
    public static void RunStart(CharacterBody b, Vector3 dir, GuyForm f) {
      // Only grounded starts get dust and the foot ring. The 6 sparks always fire, thrown backward
      // at 8-16 units per second.
      if (!b) return;
      var foot = b.footPosition;
      var c = FormColor(f);
      if (b.characterMotor && b.characterMotor.isGrounded) {
        for (int i = 0; i < 10; i++) {
          var xy = UnityEngine.Random.insideUnitCircle;
          EmitC(Dust, foot + new Vector3(xy.x, 0.1f, xy.y) * 0.5f, -dir * 5f + new Vector3(xy.x, 0.5f, xy.y) * 2.5f,
            UnityEngine.Random.Range(0.7f, 1.2f), UnityEngine.Random.Range(0.3f, 0.5f), new Color(0.8f, 0.76f, 0.7f, 0.55f));
        }
        QuadAnim.Play(RingMat, foot + Vector3.up * 0.12f, foot + Vector3.up * 0.12f,
          Vector3.one * 0.5f, Vector3.one * 3.2f, Quaternion.Euler(90f, 0, 0), false, new Color(c.r, c.g, c.b, 0.7f), 0.25f);
      }
      for (int i = 0; i < 6; i++) EmitC(Spark, b.corePosition - dir * 0.4f + UnityEngine.Random.insideUnitSphere * 0.4f,
        -dir * UnityEngine.Random.Range(8f, 16f) + UnityEngine.Random.insideUnitSphere * 2f, 0.1f, 0.2f, c);
    }

    /// <summary>沿 (a→z) 的火花轨，每次 3 粒。</summary>
    public static void RunSparks(CharacterBody b, Vector3 a, Vector3 z, GuyForm f) {
      // Segments shorter than 0.01 are skipped so the direction is never normalised from a
      // near-zero length.
      if (!b) return;
      var c = FormColor(f);
      var dlt = z - a; float len = dlt.magnitude;
      if (len < 0.01f) return;
      Vector3 d = dlt / len;
      for (int i = 0; i < 3; i++) {
        EmitC(Spark, Vector3.Lerp(a, z, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * 0.3f,
          -d * 7f + UnityEngine.Random.insideUnitSphere * 1.5f, 0.12f, 0.22f, c);
      }
    }

    /// <summary>残影：从池里取一个空闲的 Ghost 烘焙当前姿势；镜头太近时不生成，池子最多 10 个。</summary>
    public static void Afterimage(CharacterBody b, GuyForm f, float life) {
      // Needs a CharVisual with a Rig. Nothing spawns while the camera is within 3.2 units of the
      // core; the test compares squared distances, so the threshold is 10.24.
      var v = CharVisual.Find(b);
      if (!v || !v.Rig) return;
      var cam = Fx.Cam();
      if (cam && (cam.transform.position - b.corePosition).sqrMagnitude < 3.2f * 3.2f) return;
      Ghost g = null;
      // The first idle ghost is reused. A new ghost is made only while fewer than 10 exist, so
      // with ten ghosts all busy the request is dropped rather than cutting one short. New ghosts
      // are kept across scene loads so the pool persists.
      foreach (var h in ghosts) if (h && !h.Busy) { g = h; break; }
      if (!g) {
        if (ghosts.Count >= 10) return;
        var go = new GameObject("MightGuyGhost");
        UnityEngine.Object.DontDestroyOnLoad(go);
        g = go.AddComponent<Ghost>();
        ghosts.Add(g);
      }
      g.Take(v, FormColor(f), life, f);
    }

    /// <summary>
    /// Emits at random points on the segment a→z. Form 0 gets 2 faint white sparks per call. Other
    /// forms get 5 steam-and-spark pairs, with larger steam (1.3 instead of 1) for Eighth.
    /// </summary>
    public static void Wake(CharacterBody b, Vector3 a, Vector3 z, GuyForm f) {
      if (!b) return;
      Color c = FormColor(f);
      Vector3 dlt = z - a; float len = dlt.magnitude;
      if (len < 0.01f) return; Vector3 d = dlt / len;
      int n = (int)f == 0 ? 2 : 5;
      for (int i = 0; i < n; i++) {
        var p = Vector3.Lerp(a, z, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * 0.35f;
        if ((int)f == 0) EmitC(Spark, p, -d * 6f + UnityEngine.Random.insideUnitSphere, 0.1f, 0.2f, new Color(1, 1, 1, 0.6f));
        else {
          EmitC(Steam, p, -d * 2f + UnityEngine.Random.insideUnitSphere * 0.6f, f == GuyForm.Eighth ? 1.3f : 1f, 0.45f,
            new Color(c.r, c.g, c.b, 0.75f));
          EmitC(Spark, p, -d * 9f + UnityEngine.Random.insideUnitSphere * 2f, 0.14f, 0.25f, c);
        }
      }
    }

    /// <summary>出招特效：重击在地面扬尘并震屏，高段连击在手前喷火花。</summary>
    public static void StrikeFx(CharacterBody b, Strike s, Chain chain, float yaw, float pitch) {
      if (!b) return;
      var v = CharVisual.Find(b);
      // The form comes from the combo chain, not from the body: chain 4 and above casts to 8,
      // chain 2-3 to 7, and chain 0-1 to 0. For example, chain 5 gives 8 and chain 1 gives 0.
      var form = (GuyForm)((byte)chain >= 4 ? 8 : (byte)chain >= 2 ? 7 : 0);
      // Only yaw is applied and pitch is ignored, so the strike sparks always leave horizontally.
      var dir = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
      Color c = FormColor(form);
      if (s.heavy && b.characterMotor && b.characterMotor.isGrounded) {
        for (int i = 0; i < 12; i++) {
          // Normalising puts every puff on the rim of the unit circle, so the heavy-hit dust forms
          // a clean ring 0.5 from the feet.
          var xy = UnityEngine.Random.insideUnitCircle; xy = xy.normalized;
          EmitC(Dust, b.footPosition + new Vector3(xy.x, 0.1f, xy.y) * 0.5f, new Vector3(xy.x, 0.15f, xy.y) * UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(0.6f, 1.1f), 0.55f, new Color(0.8f, 0.76f, 0.7f, 0.55f));
        }
        // The shake runs only on grounded heavy strikes, in the same branch as the dust.
        ShakeEmitter.CreateSimpleShakeEmitter(b.footPosition, new Wave { amplitude = 0.55f, frequency = 22f }, 0.18f, 18f, true);
      }
      // Non-zero forms spray sparks from 1.3 units in front of the core: 14 on heavy strikes, 6 on
      // light ones.
      if ((int)form != 0) {
        Vector3 hand = b.corePosition + dir * 1.3f; int n = s.heavy ? 14 : 6;
        for (int i = 0; i < n; i++) EmitC(Spark, hand, dir * UnityEngine.Random.Range(6f, 14f) + UnityEngine.Random.insideUnitSphere * 4f, 0.12f, 0.25f, c);
      }
    }

    /// <summary>旋风：第 3 圈且着地时扬起一圈尘土，非基础形态还会地裂。</summary>
    public static void HurricaneBurst(CharacterBody b, GuyForm f, int pass) {
      if (!b) return;
      // The radius only decides where the dust spawns, at half of it. Nothing is emitted except on
      // pass 3 while grounded.
      float r = Tuning.HurricaneRadius.Value * Tuning.HurricaneMul(f);
      bool gnd = b.characterMotor && b.characterMotor.isGrounded;
      var fr = b.footPosition;
      if (pass == 3 && gnd) {
        for (int i = 0; i < 12; i++) {
          // Twelve puffs 30° apart. Each velocity is 6 tangential plus 7 outward, so the ring
          // swirls as it spreads.
          float a = i / 12f * Mathf.PI * 2f;
          var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
          DustPuff(fr + dir * r * 0.5f + Vector3.up * 0.2f, Vector3.Cross(Vector3.up, dir) * 6f + dir * 7f, UnityEngine.Random.Range(1.2f, 2f), 0.6f);
        }
        // Non-zero forms also crack the ground, larger for Eighth. Crack multiplies the size again
        // by CrackGrow, so 6 becomes 9.3 and 4.2 becomes about 6.5 with the defaults.
        if ((int)f != 0) Crack(fr, Vector3.up, f == GuyForm.Eighth ? 6f : 4.2f);
      }
    }

    /// <summary>就绪提醒闪：脚下一圈向上喷的火花。</summary>
    public static void ReadyFlash(CharacterBody b) {
      if (!b) return;
      Color c = new Color(0.6f, 1f, 0.65f);
      // Twenty-four sparks at 15° steps, 0.6 out from the feet, each thrown outward at 5 and up at
      // 6.
      for (int i = 0; i < 24; i++) {
        float a = i / 24f * Mathf.PI * 2;
        var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        EmitC(Spark, b.footPosition + dir * 0.6f + Vector3.up * 0.2f, dir * 5f + Vector3.up * 6f,
          0.14f, 0.45f, c);
      }
    }

    /// <summary>蓄力期蒸汽从外往内向身体汇拢。</summary>
    public static void GateGather(CharacterBody b, GuyForm to) {
      if (!b) return;
      var c = FormColor(to);
      for (int i = 0; i < 26; i++) {
        // Folding y into the upper half and scaling it by 0.6 keeps the sources around and above
        // the waist. The velocity is 2.2 times the offset toward the core. From 3.2 units away
        // that is about 7 units per second, which covers roughly 3.2 units within the 0.45 s
        // lifetime, so the puffs reach the body as they expire.
        var p = UnityEngine.Random.onUnitSphere; p.y = Mathf.Abs(p.y) * 0.6f;
        var at = b.corePosition + p * 3.2f;
        EmitC(Steam, at, (b.corePosition - at) * 2.2f, 1.1f, 0.45f,
          new Color(c.r, c.g, c.b, 0.6f));
      }
    }
    /// <summary>开门瞬间：爆发预制体 + 震屏 + 四散蒸汽。</summary>
    public static void GateBurst(CharacterBody b, GuyForm to) {
      if (!b) return;
      var c = FormColor(to);
      // The form itself is passed to Fx.Local as the float key. Eighth gets a larger scale (2
      // instead of 1.4) and a stronger shake (2.4 instead of 1.4).
      Fx.Local(Burst, b.corePosition, to == GuyForm.Eighth ? 2f : 1.4f,
        b.corePosition, (float)to);
      ShakeEmitter.CreateSimpleShakeEmitter(b.corePosition,
        new Wave { amplitude = to == GuyForm.Eighth ? 2.4f : 1.4f, frequency = 20f }, 0.45f, 40f, true);
      for (int i = 0; i < 40; i++) {
        var p = UnityEngine.Random.onUnitSphere;
        EmitC(Steam, b.corePosition + p * 0.6f, p * UnityEngine.Random.Range(6f, 14f) + Vector3.up * 4f,
          1.6f, 0.9f, new Color(c.r, c.g, c.b, 0.8f));
      }
    }

    /// <summary>燃烧爆发：两层蒸汽 + 橙色火星 + 暗色烟尘。</summary>
    public static void BurnBurst(CharacterBody b) {
      if (!b) return;
      // The burst has four layers. First come 30 slow, flattened steam puffs with every third one
      // white, then 26 faster puffs kept in the upper hemisphere. Then 40 sparks alternate between
      // two orange shades, and 14 dark dust puffs finish it.
      var c = FormColor(GuyForm.Eighth);
      var fr = b.corePosition + Vector3.up * 0.25f;
      for (int i = 0; i < 30; i++) {
        var dir = UnityEngine.Random.onUnitSphere; dir.y *= 0.6f;
        EmitC(Steam, fr + dir * 0.3f + Vector3.up * UnityEngine.Random.Range(-0.35f, 0.35f),
          dir * UnityEngine.Random.Range(0.8f, 2.2f) + Vector3.up * 1.2f,
          UnityEngine.Random.Range(1f, 1.4f), UnityEngine.Random.Range(0.6f, 0.9f),
          i % 3 == 0 ? new Color(1f, 0.97f, 0.95f, 0.9f) : new Color(c.r, c.g, c.b, 0.85f));
      }
      for (int i = 0; i < 26; i++) {
        var dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.8f;
        EmitC(Steam, fr + dir * 0.45f, dir * UnityEngine.Random.Range(2.5f, 6f) + Vector3.up * 2.5f,
          UnityEngine.Random.Range(1.1f, 1.6f), UnityEngine.Random.Range(0.5f, 0.8f),
          i % 3 == 0 ? new Color(1f, 0.97f, 0.95f, 0.85f) : new Color(c.r, c.g, c.b, 0.8f));
      }
      for (int i = 0; i < 40; i++) {
        var dir = UnityEngine.Random.onUnitSphere;
        EmitC(Spark, fr + dir * 0.35f, dir * UnityEngine.Random.Range(5f, 13f) + Vector3.up * UnityEngine.Random.Range(3f, 8f),
          UnityEngine.Random.Range(0.08f, 0.16f), UnityEngine.Random.Range(0.4f, 0.9f),
          i % 2 == 0 ? new Color(1f, 0.55f, 0.12f) : new Color(1f, 0.82f, 0.35f));
      }
      for (int i = 0; i < 14; i++) {
        var dir = UnityEngine.Random.onUnitSphere;
        EmitC(Dust, fr + dir * 0.4f,
          dir * UnityEngine.Random.Range(2f, 5f) + Vector3.up * 3f,
          UnityEngine.Random.Range(0.3f, 0.55f), UnityEngine.Random.Range(0.6f, 1f),
          new Color(0.2f, 0.17f, 0.15f, 0.7f));
      }
    }


    /// <summary>
    /// Uses a fixed green that does not depend on the form. It plays a small Burst with key 6.6 and
    /// sends 16 steam puffs out at 22.5° steps, tilted slightly upward.
    /// </summary>
    public static void SixthCue(CharacterBody b) {
      if (!b) return;
      var c = new Color(0.7f, 1f, 0.75f);
      Fx.Local(Burst, b.corePosition, 0.7f, b.corePosition, 6.6f);
      for (int i = 0; i < 16; i++) {
        float a = i / 16f * Mathf.PI * 2;
        var dir = new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a));
        EmitC(Steam, b.corePosition + dir * 0.5f, dir * 7f + Vector3.up * 2f, 0.9f, 0.45f,
          new Color(c.r, c.g, c.b, 0.55f));
      }
    }

    /// <summary>形态光环：按 Time.deltaTime 累加，从随机骨骼处逐粒吐蒸汽；第七门改走 SeventhSteam。</summary>
    public static void AuraTick(CharVisual v, GuyForm f, bool sixth) {
      // Returns for form 0 unless sixth is set. Seventh is handed to SeventhSteam before any rate
      // or colour is worked out, so the Seventh values in the next two lines are never reached
      // from here.
      if (!v || !v.Rig || (int)f == 0 && !sixth) return;
      if (f == GuyForm.Seventh) { SeventhSteam(v); return; }
      float rate = f == GuyForm.Eighth ? 60f : f == GuyForm.Seventh ? 34f : 18f;
      var c = sixth && (int)f == 0 ? new Color(0.7f, 1f, 0.75f) : f == GuyForm.Seventh ? new Color(0.92f, 0.96f, 1f) : FormColor(f);
      // Emission is tied to time, not frames. deltaTime*rate accumulates in auraAcc and one puff
      // leaves per whole unit, with the remainder kept for the next frame. At a rate of 60 that is
      // one puff per frame at 60 fps and two per frame at 30 fps.
      v.auraAcc += Time.deltaTime * rate;
      string[] bones = { "spine1", "spine", "head", "l upperarm", "r upperarm", "l thigh", "r thigh", "l forearm", "r forearm", "l calf", "r calf" };
      while (v.auraAcc >= 1f) {
        v.auraAcc -= 1f;
        var p = v.Bone(bones[UnityEngine.Random.Range(0, bones.Length)]);
        // A missing bone uses up its unit without emitting, which lowers the effective rate rather
        // than retrying.
        if (!p) continue;
        var pos = p.position + UnityEngine.Random.insideUnitSphere * 0.18f;
        float k = f == GuyForm.Eighth ? 1f : f == GuyForm.Seventh ? 0.9f : 0.7f;
        EmitC(Steam, pos, Vector3.up * UnityEngine.Random.Range(1.2f, 2.6f) + UnityEngine.Random.insideUnitSphere * 0.4f,
          UnityEngine.Random.Range(0.35f, 0.7f) * k * 1.4f, UnityEngine.Random.Range(0.5f, 0.9f), new Color(c.r, c.g, c.b, f == GuyForm.Eighth ? 0.6f : f == GuyForm.Seventh ? 0.45f : 0.4f));
      }
    }

    /// <summary>
    /// Same Burst path as GateBurst, but the position, scale and key are chosen by the caller.
    /// </summary>
    public static void LocalBurst(Vector3 p, float scale, float key) {
      Fx.Local(Burst, p, scale, p, key);
    }

    /// <summary>速度方向的短火星束。</summary>
    public static void Sparks(Vector3 p, Vector3 dir, int n, float speed, Color c) {
      for (int i = 0; i < n; i++)
        EmitC(Spark, p, dir * speed * UnityEngine.Random.Range(0.5f, 1f) + UnityEngine.Random.insideUnitSphere * speed * 0.35f, 0.16f, 0.3f, c);
    }

    public static void SteamPuff(Vector3 p, Vector3 vel, float size, float life, Color c) {
      EmitC(Steam, p, vel, size, life, c);
    }

    public static void DustPuff(Vector3 p, Vector3 vel, float size, float life) {
      EmitC(Dust, p, vel, size, life, new Color(0.8f, 0.76f, 0.7f, 0.55f));
    }

    // ---- 贴图素材材质：取不到贴图时退回 Fx.Soft ----
    public static Texture2D StormTex(string f) { var t = Media.Texture(f); return t ? t : Fx.Soft; }
    static Material fireOrange, fireOrangeAdd, fireRed, columnMat, coneMat, smokeFlame, windMat;

    /// <summary>
    /// Each getter caches in its own field. FireOrange and FireOrangeAdd share one texture and
    /// differ only in Fx.AlphaTex versus Fx.Additive; ColumnMat and WindMat are both built from the
    /// same texture the same way.
    /// </summary>
    public static Material FireOrange { get { return fireOrange ? fireOrange : (fireOrange = Fx.AlphaTex(StormTex("5guveff1_fire01_0.png"))); } }
    public static Material FireOrangeAdd { get { return fireOrangeAdd ? fireOrangeAdd : (fireOrangeAdd = Fx.Additive(StormTex("5guveff1_fire01_0.png"))); } }
    public static Material FireRed { get { return fireRed ? fireRed : (fireRed = Fx.AlphaTex(StormTex("5guveff1_aura02_0.png"))); } }
    public static Material ColumnMat { get { return columnMat ? columnMat : (columnMat = Fx.Additive(StormTex("2efb_akj05_0.png"))); } }
    public static Material ConeMat { get { return coneMat ? coneMat : (coneMat = Fx.Additive(StormTex("2guyspl3_shock01_0.png"))); } }

    public static Material SmokeFlame {
      get { return smokeFlame ? smokeFlame : (smokeFlame = Fx.Additive(StormTex("5guveff1_aura01_0.png"))); }
    }
    public static Material WindMat { get { return windMat ? windMat : (windMat = Fx.Additive(StormTex("2efb_akj05_0.png"))); } }

    /// <summary>预先生成全部材质、纹理和网格，并记录耗时。</summary>
    public static void Prewarm() {
      // warmed is set before any work is done, so later calls return even if the first call threw
      // partway through. The discarded arrays exist only to trigger the lazy getters.
      if (warmed) return; warmed = true;
      var sw = System.Diagnostics.Stopwatch.StartNew();
      _ = new object[] { FanMat, ColMat, SoftAdd, StreakMat, RingMat, NightMat, Band, Flame, Petal, FireOrange, FireOrangeAdd, FireRed, SmokeFlame, ColumnMat, ConeMat, WindMat, StormFx.Mesh("tiger_head.json"), StormFx.Mesh("tiger_tail.json"), HirudoraLook.HeadMat, HirudoraLook.TailMat };
      HirudoraLook.WarmRender();
      NightAura.Warm();
      PrewarmShapes();
      PrewarmVolumes();
      _ = new object[] { CrackTex, WispMat };
      // Logs the total build time in milliseconds.
      Plugin.Log.LogInfo("MIGHTGUY_FX prewarm ms=" + sw.ElapsedMilliseconds.ToString());
    }

    public static Material FanMat { get { return fanMat ? fanMat : (fanMat = Fx.Additive(Petal)); } }
    public static Material ColMat { get { return colMat ? colMat : (colMat = Fx.Additive(Streak)); } }
    public static Material SoftAdd { get { return softAdd ? softAdd : (softAdd = Fx.Additive(Fx.Soft)); } }
    public static Material StreakMat { get { return streakMat ? streakMat : (streakMat = Fx.Additive(Streak)); } }
    public static Material RingMat { get { return ringMat ? ringMat : (ringMat = Fx.Additive(Fx.Ring)); } }
    public static Material NightMat { get { return nightMat ? nightMat : (nightMat = Fx.Additive(Petal)); } }

    // ======== 基础招数 ========

    /// <summary>火焰扇面：若干火团沿扇面飞出 + 中心亮团 + 火星 + 两道拖光。</summary>
    public static void Fan(CharacterBody b, Vector3 o, Vector3 aim, float range,
        float halfAngle, float k) {
      // N grows with k: k=0 gives 3 flame puffs and k=1 gives 8. The yaw spread widens from 40% to
      // 100% of halfAngle as k rises, while the pitch spread stays at 45%.
      var W = new Color(1f, 1f, 1f, 0.95f);
      var WARM = new Color(1f, 0.8f, 0.55f, 0.8f);
      int N = 3 + Mathf.RoundToInt(k * 5f);
      // up is world up with its component along aim removed. It vanishes when aiming straight up
      // or down, so forward is used then to keep the basis valid.
      Vector3 up = Vector3.ProjectOnPlane(Vector3.up, aim).normalized;
      if (up.sqrMagnitude < .01f) up = Vector3.forward;
      Vector3 side = Vector3.Cross(aim, up);
      for (int i = 0; i < N; i++) {
        float yaw = UnityEngine.Random.Range(-halfAngle, halfAngle) * (.4f + .6f * k),
              pitch = UnityEngine.Random.Range(-halfAngle, halfAngle) * .45f;
        var dir = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, side) * aim;
        float dist = range * UnityEngine.Random.Range(.3f, .95f);
        // Size scales from 1.8 to 4.4 with k and grows with distance. At k=0, a puff at full range
        // gets 1.8*1.35 = 2.43 and one at 30% of range gets 1.8*0.65 = 1.17.
        float size = Mathf.Lerp(1.8f, 4.4f, k) * (dist / range + .35f);
        QuadAnim.Play(FireOrange,
          o + dir * 1.4f,
          o + dir * dist,
          new Vector3(size * 1.1f, size * 1.1f, 1f),
          new Vector3(size * .45f, size * .45f, 1f),
          Quaternion.Euler(0, 0, UnityEngine.Random.Range(-25f, 25f)), true, W,
          UnityEngine.Random.Range(.2f, .3f), 4, 8);
      }
      QuadAnim.Play(FireOrangeAdd, o + aim * 1.2f, o + aim * 3.5f,
        Vector3.one * (2.2f + 1.5f * k), Vector3.one * .8f,
        Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f)), true, WARM, .16f, 4, 8);
      Sparks(o + aim * 2f, aim, 6 + Mathf.RoundToInt(k * 6f), 18f, new Color(1f, .6f, .25f));
      for (int i = 0; i < 2; i++) {
        var dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-14f, 14f), up)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(-8f, 8f), side) * aim;
        QuadAnim.Play(StreakMat, o + dir * 1.4f, o + dir * 4f, new Vector3(.5f, .25f, 1f),
          new Vector3(3.5f, .35f, 1f), Quaternion.LookRotation(Vector3.Cross(dir, up), dir)
          * Quaternion.Euler(0, 90, 0), false, new Color(1f, .95f, .85f, .9f), .14f);
      }
      // Only strong fans (k > 0.5) add the dark smoke puff halfway out.
      if (k > .5f) SteamPuff(o + aim * range * .5f + UnityEngine.Random.insideUnitSphere * 2f,
        aim * 6f + Vector3.up, 2.4f, .6f, new Color(.4f, .32f, .28f, .35f));
    }

    /// <summary>大范围冲击：爆发预制体 + 地面双冲击环 + 前向环 + 蒸汽与尘土 + 碎石 + 震屏。</summary>
    public static void HirudoraBlast(Vector3 p, Vector3 dir) {
      // The rings, steam and dust are anchored to the ground that Combat.Ground finds below p. The
      // forward ring, the Burst, the debris and the shake stay at p itself.
      float r = Tuning.HirudoraBlastRadius.Value;
      Fx.Local(Burst, p, 1.8f, p, 0f);
      var fr = Combat.Ground(p + Vector3.up * 2f, 12f);
      QuadAnim.Play(RingMat, fr + Vector3.up * .3f, fr + Vector3.up * .3f,
        Vector3.one * r * .3f, Vector3.one * r * 2.1f, Quaternion.Euler(90, 0, 0),
        false, new Color(.95f, .98f, 1f, .9f), .7f);
      QuadAnim.Play(RingMat, fr + Vector3.up * .5f, fr + Vector3.up * .5f,
        Vector3.one * r * .2f, Vector3.one * r * 1.5f, Quaternion.Euler(90, 0, 0),
        false, new Color(.85f, .92f, 1f, .7f), .9f);
      QuadAnim.Play(RingMat, p, p + dir * 2f, Vector3.one * r * .2f, Vector3.one * r * 1.2f,
        Quaternion.LookRotation(dir), false, new Color(.95f, .98f, 1f, .6f), .5f);
      // The vertical part is mirrored up and halved, so the steam spreads outward and slightly
      // upward, never into the ground.
      for (int i = 0; i < 30; i++) {
        var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .5f;
        SteamPuff(fr + d * 2f + Vector3.up, d * UnityEngine.Random.Range(10f, 24f),
          UnityEngine.Random.Range(3f, 5f), UnityEngine.Random.Range(.8f, 1.2f),
          new Color(.95f, .97f, 1f, .5f));
      }
      for (int i = 0; i < 16; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        DustPuff(fr + new Vector3(xy.x, .3f, xy.y) * r * .4f, new Vector3(xy.x, .25f, xy.y)
          * UnityEngine.Random.Range(12f, 20f), UnityEngine.Random.Range(3f, 5f), 1.1f);
      }
      Fx.Debris(p, 3f, 12, 14f, 1.3f);
      ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 4f, frequency = 14f }, 0.7f, 140f, true);
    }

    /// <summary>喷射火柱：三块绕轴分布的竖板 + 根部锥形冲击 + 末端环 + 沿柱蒸汽。</summary>
    public static void Column(Vector3 o, Vector3 dir, float len, float width) {
      // axis is perpendicular to dir. For a vertical dir the cross product with up vanishes, so
      // right is used instead.
      var axis = Vector3.Cross(dir, Vector3.up); if (axis.sqrMagnitude < 0.01f) axis = Vector3.Cross(dir, Vector3.right);
      axis.Normalize();
      // Three flat boards rotated 0°, 60° and 120° about dir. Each moves from 22% to 50% of the
      // way along the column while its length grows from 40% to 100% of len and its width from 1.1
      // to 2 widths.
      for (int i = 0; i < 3; i++) {
        var plane = Quaternion.AngleAxis(i * 60f, dir) * axis; var to = Vector3.Cross(plane, dir);
        var rot = Quaternion.LookRotation(plane, to);
        QuadAnim.Play(ColumnMat, o + dir * len * .22f, o + dir * len * .5f,
          new Vector3(len * .40f, width * 1.1f, 1f), new Vector3(len, width * 2f, 1f), rot,
          false, new Color(1f, 1f, 1f, .85f), .34f);
      }
      var fwdUp = Vector3.Cross(axis, dir);
      QuadAnim.Play(ConeMat, o + dir * 1.6f, o + dir * 2.6f,
        new Vector3(3f, width * .9f, 1f), new Vector3(5.5f, width * 1.6f, 1f),
        Quaternion.LookRotation(axis, fwdUp), false, new Color(1f, 1f, 1f, .7f), .2f);
      var end = o + dir * len;
      QuadAnim.Play(RingMat, end, end + dir, Vector3.one * width * .5f,
        Vector3.one * width * 1.8f, Quaternion.LookRotation(dir), false, new Color(1f, 1f, 1f, .55f), .3f);
      for (int i = 0; i < 10; i++)
        SteamPuff(o + dir * len * UnityEngine.Random.value + UnityEngine.Random.insideUnitSphere * width * .5f,
          dir * 14f + UnityEngine.Random.insideUnitSphere * 2f, UnityEngine.Random.Range(1.4f, 2.6f), .5f,
          new Color(1f, 1f, 1f, .5f));
    }

    /// <summary>暗夜踪迹：沿路径螺旋排布的红焰 + 一道墨线 + 红色蒸汽。</summary>
    public static void NightTrail(Vector3 a, Vector3 z, Vector3 dir) {
      // side and up form a frame around dir; a vertical dir falls back to world right.
      var side = Vector3.Cross(Vector3.up, dir); if (side.sqrMagnitude < .01f) side = Vector3.right;
      side.Normalize();
      var up = Vector3.Cross(dir, side);
      // The flame count is FxLook.DS_TrailFlames when FxLook.DragonSheath is set, and 3 otherwise.
      // Flame k sits at k/3 along a→z, so three flames land at 0, 1/3 and 2/3 of the segment.
      for (int i = FxLook.DragonSheath ? Mathf.RoundToInt(FxLook.DS_TrailFlames) : 3, k = 0; k < i; k++) {
        // The phase advances 0.45 radians per flame and is static, so consecutive calls continue
        // one spiral. The side offset follows sin(phase), the vertical follows cos of 0.7 times
        // the phase at 0.6 amplitude, and both are multiplied by 1.8.
        nightPhase += .45f;
        var ctr = Vector3.Lerp(a, z, k / 3f) + (side * Mathf.Sin(nightPhase) + up * Mathf.Cos(nightPhase * .7f) * .6f) * 1.8f;
        float sz = UnityEngine.Random.Range(2.4f, 3.4f);
        QuadAnim.Play(FireRed, ctr, ctr - dir * 1.5f + up * .4f,
          new Vector3(sz * .7f, sz, 1f), new Vector3(sz, sz * 1.5f, 1f),
          Quaternion.Euler(0, 0, UnityEngine.Random.Range(-30f, 30f)), true,
          new Color(1f, 1f, 1f, .9f), .5f, 8, 8);
      }
      Stroke(z + UnityEngine.Random.insideUnitSphere * 1.5f, -dir,
        UnityEngine.Random.Range(4f, 7f), .12f, new Color(0, 0, 0, .8f), .18f, true, 3f);
      SteamPuff(z, -dir * 4f + UnityEngine.Random.insideUnitSphere * 2f, 2.4f, .7f,
        new Color(.85f, .12f, .08f, .5f));
    }
    /// <summary>
    /// A miss plays only the Impact prefab and returns. A hit adds sparks and red steam, 50 and 16
    /// for kicks or 20 and 8 otherwise, and only non-kick hits throw debris.
    /// </summary>
    public static void NightImpact(Vector3 p, Vector3 dir, bool kick, bool miss) {
      if (miss) { Fx.Local(Impact, p, .9f, p - dir, 8f); return; }
      Fx.Local(Impact, p, kick ? 1.3f : 1f, p - dir, 8f);
      Sparks(p, dir, kick ? 50 : 20, kick ? 34 : 18, new Color(1f, .5f, .3f));
      for (int i = 0; i < (kick ? 16 : 8); i++) {
        var d = UnityEngine.Random.onUnitSphere;
        SteamPuff(p + d * .5f, (d * .6f + dir) * UnityEngine.Random.Range(6f, 14f),
          UnityEngine.Random.Range(1.6f, 2.8f), UnityEngine.Random.Range(.5f, .8f),
          new Color(.9f, .15f, .08f, .55f));
      }
      if (!kick) Fx.Debris(p, 2f, 10, 10f, 1.2f);
    }
    /// <summary>
    /// Passes world forward as the travel direction. The call counts as on a surface whenever
    /// ground is more than about 0.1 units from p.
    /// </summary>
    public static void FlickerBurst(Vector3 p, GuyForm f, Vector3 ground) {
      FlickerAppear(p, Vector3.forward, f, ground, (ground - p).sqrMagnitude > 0.01f);
    }

    // ---- 地裂（撞击时贴在地面的裂纹贴花） ----

    public static Texture2D CrackTex {
      get { return crackTex ? crackTex : (crackTex = MakeCrack()); }
    }
    /// <summary>
    /// Draws the crack decal on the CPU. Random-walk branches fill a 512x512 float mask, which is
    /// then merged with a radial grime stain into dark pixels. Seed 19 gives the same pattern on
    /// every run.
    /// </summary>
    static Texture2D MakeCrack() {
      var d = new float[512 * 512];
      var rng = new System.Random(19);   // 裂纹形状固定
      // Stamps a soft disc of radius w into the mask. It keeps the larger of the old and new
      // values so overlapping strokes do not add up, and it ignores pixels outside the texture.
      void Dot(float x, float y, float w, float v) {
        int r = Mathf.CeilToInt(w) + 1;
        for (int dy = -r; dy <= r; dy++) for (int dx = -r; dx <= r; dx++) {
          int px = (int)x + dx, py = (int)y + dy;
          if (px < 0 || py < 0 || px >= 512 || py >= 512) continue;
          float dist = Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
          float m = Mathf.Clamp01(w - dist + .5f) * v;
          if (m > d[py * 512 + px]) d[py * 512 + px] = m;
        }
      }
      // Walks in 2-pixel steps, turning by up to ±0.225 radians per step, while the width tapers
      // to 15% of w at the end. Each step has a 5% chance to fork at ±0.8 radians with half the
      // remaining length and 65% of the width. Forks stop at depth 2, so there are at most three
      // levels.
      void Branch(float x, float y, float ang, float len, float w, int depth) {
        const float seg = 2f; for (float t = 0; t < len; t += seg) {
          ang += ((float)rng.NextDouble() - .5f) * .45f; x += Mathf.Cos(ang) * seg; y += Mathf.Sin(ang) * seg;
          float ww = w * (1f - t / len * .85f); Dot(x, y, ww, 1f);
          if (depth < 2 && rng.NextDouble() < .05) Branch(x, y, ang + (rng.NextDouble() < .5 ? .8f : -.8f), (len - t) * .5f, ww * .65f, depth + 1);
        }
      }
      const float CTR = 256f;
      int n = 9;
      // Nine main cracks start within ±15 pixels of the centre, spread evenly in angle with up to
      // 0.6 radians of jitter. Each is 22-46% of the width long, about 113 to 236 pixels.
      for (int i = 0; i < n; i++)
        Branch(CTR + ((float)rng.NextDouble() - .5f) * 30f, CTR + ((float)rng.NextDouble() - .5f) * 30f,
          i / (float)n * Mathf.PI * 2f + (float)rng.NextDouble() * .6f, 512f * (.22f + .24f * (float)rng.NextDouble()), 4.4f, 0);
      var pixels = new Color[512 * 512];
      for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++) {
        float u = (x - CTR) / CTR, v = (y - CTR) / CTR;
        float r = Mathf.Sqrt(u * u + v * v);
        // edge fades the cracks out over the outer quarter of the radius, so they never reach the
        // square border. The grime falloff is squared within 60% of the radius and peaks at 0.6;
        // it is then weighted by 0.85 and combined with the cracks by taking the maximum.
        float edge = Mathf.Clamp01((1f - r) / .25f);
        float grime = Mathf.Clamp01(1f - r / .6f); grime *= grime * .6f;
        float crk = d[y * 512 + x] * edge;
        pixels[y * 512 + x] = new Color(.06f, .05f, .04f, Mathf.Max(grime * .85f, crk));
      }
      var tex = new Texture2D(512, 512, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
      tex.SetPixels(pixels); tex.Apply(true);
      return tex;
    }

    /// <summary>地裂贴花：向下探地，坡太陡不贴；四向探测平整度，不平则缩小一半再试一次。
    /// 贴花从 16 个池里取，池满时复用最旧的一个，并扬起尘土、抛出碎石。</summary>
    public static void Crack(Vector3 p, Vector3 n, float size) {
      RaycastHit hit;
      // The ray starts 2.5 above p and is 5.5 long, so it finds ground up to 3 units below p.
      // Trigger colliders are ignored.
      if (!Physics.Raycast(p + Vector3.up * 2.5f, Vector3.down, out hit, 5.5f,
          LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
      if (Vector3.Angle(hit.normal, Vector3.up) > CrackMaxSlope) return;
      // The requested size is grown and then capped. With the defaults, 6 becomes 9.3 and 9
      // becomes 13.95, which is capped to 13.
      size = Mathf.Min(size * CrackGrow, CrackMaxSize);
      n = hit.normal; p = hit.point;
      // Flatness test: four rays, cast from 0.4*size out along two axes in the surface plane, must
      // each land within 0.45 of that plane. On a failure the size is halved and the test runs
      // once more. A second failure returns with no decal, dust or rocks.
      for (int tries = 0; tries < 2; tries++) {
        bool flat = true;
        var e1 = Vector3.ProjectOnPlane(Vector3.forward, n).normalized;
        var e2 = Vector3.Cross(n, e1);
        foreach (var o in new[] { e1, -e1, e2, -e2 }) {
          RaycastHit probe;
          if (!Physics.Raycast(p + o * size * 0.4f + n * 1.5f, -n, out probe, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
              || Mathf.Abs(Vector3.Dot(probe.point - p, n)) > 0.45f) { flat = false; break; }
        }
        if (flat) break;
        if (tries == 1) return;
        size *= 0.5f;
      }
      if (!crackMat) crackMat = Fx.Soft3D(Fx.AlphaTex(CrackTex), 2f, 2990, false);
      CrackDecal decal = null;
      // Pool choice: an inactive decal first, then a new one while fewer than 16 exist, and
      // otherwise the decal with the lowest born value is recycled.
      foreach (var c in cracks) if (c && !c.gameObject.activeSelf) { decal = c; break; }
      if (!decal) {
        if (cracks.Count >= 16) {
          float oldest = float.MaxValue;
          foreach (var c in cracks) if (c && c.born < oldest) { oldest = c.born; decal = c; }
        } else {
          var go = Fx.Quad(null, crackMat, "MightGuyCrack");
          UnityEngine.Object.DontDestroyOnLoad(go);
          decal = go.AddComponent<CrackDecal>();
          cracks.Add(decal);
        }
      }
      if (!decal) return;
      // The decal is lifted 0.06 along the normal and faces into the surface. A random up vector
      // in the surface plane spins repeated cracks differently. Begin runs only after the
      // transform is placed.
      decal.transform.SetPositionAndRotation(p + n * .06f, Quaternion.LookRotation(-n, Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n)));
      decal.transform.localScale = Vector3.one * size;
      decal.Begin();
      for (int i = 0; i < 16; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        var t = Vector3.ProjectOnPlane(new Vector3(xy.x, 0f, xy.y), n).normalized;
        EmitC(Dust, p + t * size * UnityEngine.Random.Range(.1f, .35f) + n * .2f,
          t * UnityEngine.Random.Range(4f, 10f) + n * UnityEngine.Random.Range(2f, 5f),
          UnityEngine.Random.Range(1.3f, 2.6f), UnityEngine.Random.Range(.8f, 1.2f), new Color(.66f, .6f, .52f, .6f));
      }
      // The number of rocks scales with the final size and is clamped to 3..8; a size of 9.3 gives
      // round(5.58) = 6.
      if (RockChunk.On) RockChunk.Throw(p, n, size, Mathf.Clamp(Mathf.RoundToInt(size * .6f), 3, 8));
    }

    /// <summary>第八门蓄力逐帧：蒸汽向身体收拢 + 脚下上涌 + 火星，偶尔冒一团红焰。</summary>
    public static void EighthChargeTick(CharacterBody b, float k) {
      // Runs every frame. The inward steam count rises with k (k=0 gives 3, k=1 gives 7). Two
      // puffs rise from the feet, four sparks burst from the core, and each call has a 35% chance
      // of a red flame rising from just below the core.
      if (!b) return;
      var c = FormColor(GuyForm.Eighth);
      var core = b.corePosition;
      for (int i = 0; i < 3 + (int)(k * 4f); i++) {
        var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .4f;
        var at = core + d * UnityEngine.Random.Range(2.5f, 4.5f);
        EmitC(Steam, at, (core - at) * 3f + Vector3.up * 2f, UnityEngine.Random.Range(.8f, 1.4f), .35f, new Color(c.r, c.g, c.b, .75f));
      }
      for (int i = 0; i < 2; i++)
        EmitC(Steam, b.footPosition + UnityEngine.Random.insideUnitSphere * .5f, Vector3.up * UnityEngine.Random.Range(4f, 8f),
          UnityEngine.Random.Range(1f, 1.6f), .6f, i == 0 ? new Color(1f, .95f, .9f, .6f) : new Color(c.r, c.g, c.b, .7f));
      for (int i = 0; i < 4; i++)
        EmitC(Spark, core + UnityEngine.Random.insideUnitSphere * .6f, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(4f, 10f) + Vector3.up * 3f,
          .1f, .3f, new Color(1f, .5f, .3f));
      if (UnityEngine.Random.value < .35f)
        QuadAnim.Play(FireRed, core + UnityEngine.Random.insideUnitSphere * .5f - Vector3.up * .5f, core + Vector3.up * 1.5f,
          new Vector3(1.2f, 1.8f, 1f), new Vector3(1.8f, 3f, 1f), Quaternion.identity, true, new Color(1f, 1f, 1f, .7f), .45f, 8, 8);
    }

    /// <summary>蓄力脉冲：脚下红环 + 尘土 + 随层数增强的震屏。</summary>
    public static void ChargePulse(CharacterBody b, int n) {
      if (!b) return;
      var at = b.footPosition + Vector3.up * .15f;
      // The shake amplitude grows by 0.1 per pulse and stops growing at n=5: n=1 gives 0.6, and
      // n=5 or more gives 1.0.
      float r = Tuning.ChargePulseRadius.Value;
      QuadAnim.Play(RingMat, at, at, Vector3.one * 1f, Vector3.one * r * 2.1f, Quaternion.Euler(90f, 0, 0),
        false, new Color(1f, .25f, .12f, .85f), .35f);
      for (int i = 0; i < 10; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        DustPuff(at + new Vector3(xy.x, 0f, xy.y) * 1.2f, new Vector3(xy.x, .2f, xy.y) * UnityEngine.Random.Range(8f, 14f),
          UnityEngine.Random.Range(1f, 1.6f), .5f);
      }
      ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = .5f + .1f * Mathf.Min(n, 5), frequency = 22f }, .2f, 30f, true);
    }

    /// <summary>细长蒸汽丝的材质（竖向蜿蜒、上下淡出）。</summary>
    public static Material WispMat {
      // The wisp texture is a Gaussian across u whose centre wiggles with sin(7v). It fades in
      // over the bottom 20% and out above the middle. Thresholded noise multiplies it so it breaks
      // into strands.
      get {
        if (wispMat) return wispMat;
        wispTex = Tex(64, 256, (u, v) => {
          float across = Mathf.Exp(-Mathf.Pow((u - .5f - .1f * Mathf.Sin(v * 7f)) / .17f, 2f));
          float fade = St(0f, .2f, v) * (1f - St(.5f, 1f, v));
          float n = N2(u * .6f + .2f, v, 6);
          return Mathf.Clamp01(across * fade * Mathf.Clamp01(n * 1.6f - .25f) * 1.2f);
        });
        return wispMat = Fx.Soft3D(Fx.AlphaTex(wispTex), .9f, -1, false);
      }
    }

    /// <summary>第七门光环：从肩背骨骼逐粒升起蒸汽丝，偶尔补一团蒸汽粒子。</summary>
    public static void SeventhSteam(CharVisual v) {
      // Uses the same auraAcc accumulator as AuraTick, at WispRate per second. With the default of
      // 15 and 60 fps, a wisp spawns about every fourth frame.
      v.auraAcc += Time.deltaTime * WispRate;
      while (v.auraAcc >= 1f) {
        v.auraAcc -= 1f;
        var bone = v.Bone(SteamBones[UnityEngine.Random.Range(0, SteamBones.Length)]);
        if (!bone) continue;
        var p = bone.position + UnityEngine.Random.insideUnitSphere * .14f;
        float s = UnityEngine.Random.Range(.13f, .22f);
        var drift = new Vector3(UnityEngine.Random.Range(-.25f, .25f), UnityEngine.Random.Range(.35f, .65f), UnityEngine.Random.Range(-.25f, .25f));
        QuadAnim.Play(WispMat, p, p + drift, new Vector3(s * 1.3f, s * 2.2f, 1f), new Vector3(s * 2.6f, s * 3.8f, 1f),
          Quaternion.Euler(0, 0, UnityEngine.Random.Range(-18f, 18f)), true, new Color(.8f, .9f, 1f, WispAlpha), UnityEngine.Random.Range(.45f, .7f));
      }
      // An extra steam particle appears with probability deltaTime*6, which is about six per
      // second regardless of frame rate.
      if (UnityEngine.Random.value < Time.deltaTime * 6f) {
        var bone = v.Bone(SteamBones[UnityEngine.Random.Range(0, SteamBones.Length)]);
        if (bone) EmitC(Steam, bone.position + UnityEngine.Random.insideUnitSphere * .12f, Vector3.up * UnityEngine.Random.Range(.6f, 1.1f),
          UnityEngine.Random.Range(.18f, .28f), UnityEngine.Random.Range(.5f, .8f), new Color(.85f, .93f, 1f, .45f));
      }
    }

    /// <summary>
    /// Follows the HirudoraBlast layout with red rings and red steam, every third puff pale. The
    /// ground probe reaches 14 units. The crack is requested at 9, which Crack grows to 13.95 and
    /// caps at 13 with the defaults.
    /// </summary>
    public static void NightBlast(Vector3 p, Vector3 dir, float r) {
      var fr = Combat.Ground(p + Vector3.up * 2f, 14f);
      QuadAnim.Play(RingMat, fr + Vector3.up * .3f, fr + Vector3.up * .3f,
        Vector3.one * r * .3f, Vector3.one * r * 2.1f, Quaternion.Euler(90, 0, 0),
        false, new Color(1f, .2f, .1f, .9f), .75f);
      QuadAnim.Play(RingMat, fr + Vector3.up * .5f, fr + Vector3.up * .5f,
        Vector3.one * r * .2f, Vector3.one * r * 1.5f, Quaternion.Euler(90, 0, 0),
        false, new Color(1f, .85f, .75f, .7f), .55f);
      for (int i = 0; i < 26; i++) {
        var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .6f;
        SteamPuff(fr + d * 2f + Vector3.up, d * UnityEngine.Random.Range(12f, 26f),
          UnityEngine.Random.Range(3.5f, 5.5f), UnityEngine.Random.Range(.8f, 1.2f),
          i % 3 == 0 ? new Color(1f, .9f, .85f, .5f) : new Color(.9f, .15f, .08f, .55f));
      }
      for (int i = 0; i < 14; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        DustPuff(fr + new Vector3(xy.x, .3f, xy.y) * r * .3f, new Vector3(xy.x, .25f, xy.y)
          * UnityEngine.Random.Range(14f, 24f), UnityEngine.Random.Range(3f, 5f), 1.1f);
      }
      Crack(fr, Vector3.up, 9f);
      ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 3.5f, frequency = 14f }, .6f, 120f, true);
    }

    /// <summary>
    /// Forwards unchanged to SekizoOne.
    /// </summary>
    public static void SekizoPrism(Vector3 o, Vector3 dir, float len, float width) {
      SekizoOne(o, dir, len, width);
    }

    // ---- 程序生成的波纹纹理 ----
    sealed class WaveSet {
      /// <summary>
      /// Parallel arrays, one entry per wave term: h is the frequency along y, ph the phase, g how
      /// strongly x warps the phase, f the frequency of that warp along x, and a the amplitude.
      /// </summary>
      public float[] h, ph, g, f, a;
    }

    /// <summary>
    /// The seed fixes each texture across runs. h is an integer in [hMin, hMax] and f an integer in
    /// [1, fMax], so every sine completes whole cycles over 0..1 and the result tiles when
    /// repeated.
    /// </summary>
    static WaveSet MakeWave(int seed, int n, int hMin, int hMax, int fMax) {
      var r = new System.Random(seed);
      var w = new WaveSet { h = new float[n], ph = new float[n], g = new float[n], f = new float[n], a = new float[n] };
      for (int i = 0; i < n; i++) {
        w.h[i] = hMin + r.Next(hMax - hMin + 1);
        w.ph[i] = (float)r.NextDouble() * 6.2832f;
        w.g[i] = .4f + (float)r.NextDouble() * 2.2f;
        w.f[i] = 1 + r.Next(fMax);
        w.a[i] = .4f + (float)r.NextDouble();
      }
      return w;
    }
    /// <summary>
    /// Sums the amplitude-weighted sines and divides by the total amplitude, which maps the result
    /// into 0..1 with a mean of 0.5.
    /// </summary>
    static float WaveAt(WaveSet w, float x, float y) {
      float s = 0f, sum = 0f;
      for (int i = 0; i < w.h.Length; i++) {
        s += w.a[i] * Mathf.Sin(6.2832f * w.h[i] * y + w.ph[i] + w.g[i] * Mathf.Sin(6.2832f * w.f[i] * x + w.ph[i] * 1.3f));
        sum += w.a[i];
      }
      return .5f + .5f * s / sum;
    }
    /// <summary>
    /// Only U may repeat; V is always clamped and anisotropic filtering is set to 4.
    /// </summary>
    static Texture2D TexU(int w, int h, Func<float, float, float> f, bool repeatU) {
      var t = Tex(w, h, f);
      t.wrapModeU = repeatU ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
      t.wrapModeV = TextureWrapMode.Clamp;
      t.anisoLevel = 4;
      return t;
    }

    public static Texture2D AirTex {
      get {
        if (!airTex) {
          // w1 gives fine bands along v that u bends. w2 is sampled with its axes swapped, giving
          // a coarse mask that varies mostly along u. The bands are sharpened by a power of 2.4
          // and faded over the outer 22% of v.
          var w1 = MakeWave(31, 7, 6, 22, 3); var w2 = MakeWave(32, 5, 2, 7, 4);
          airTex = TexU(256, 64, (u, v) => {
            float edge = St(0f, .22f, v) * (1f - St(.78f, 1f, v));
            float a = WaveAt(w1, u, v), b = WaveAt(w2, v, u);
            return Mathf.Clamp01(edge * Mathf.Clamp01(Mathf.Pow(a, 2.4f) * 1.9f) * (.3f + .7f * St(.3f, .7f, b)));
          }, true);
        }
        return airTex;
      }
    }
    public static Texture2D InkTex {
      get {
        if (!inkTex) {
          inkTex = TexU(256, 64, (u, v) => {
            // A tapered brush shape. The half-width along u follows sin(pi*u^0.6), which peaks at
            // 0.42 near u≈0.32, and alpha is 1 inside it with an edge about 0.1 wide. The first
            // quarter of u fades in.
            float half = .42f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(u), .6f)), .85f);
            float d = Mathf.Abs(v - .5f);
            return Mathf.Clamp01((1f - St(half - .08f, half + .02f, d)) * St(0f, .25f, u));
          }, false);
          inkTex.filterMode = FilterMode.Trilinear;
        }
        return inkTex;
      }
    }
    public static Texture2D SmoothStreak {
      get {
        if (!smoothStreakTex) {
          smoothStreakTex = TexU(256, 32, (u, v) => {
            // A Gaussian across v with width 0.18, times a sine envelope along u that brightens
            // from 40% to full toward u=1.
            float across = Mathf.Exp(-Mathf.Pow((v - .5f) / .18f, 2f));
            float along = Mathf.Pow(Mathf.Sin(Mathf.PI * u), .7f) * Mathf.Lerp(.4f, 1f, u);
            return Mathf.Clamp01(across * along);
          }, false);
          smoothStreakTex.filterMode = FilterMode.Trilinear;
        }
        return smoothStreakTex;
      }
    }
    public static Texture2D TornTex {
      get {
        if (!tornTex) {
          var w1 = MakeWave(51, 4, 2, 5, 2); var w2 = MakeWave(52, 8, 18, 60, 2);
          tornTex = TexU(512, 64, (u, v) => {
            // gaps samples w1 at a fixed x of 0.37, so it varies only along u and cuts the rim
            // into segments. fibres adds fine streaks from w2. The rim hugs the top (v^9) and the
            // body fills downward (v²), both cut off in the top few percent.
            float gaps = St(.3f, .62f, WaveAt(w1, .37f, u));
            float fibres = Mathf.Pow(WaveAt(w2, v * .5f, u), 4f);
            float rim = Mathf.Pow(v, 9f) * (1f - St(.93f, 1f, v)) * 1.7f;
            float body = Mathf.Pow(v, 2f) * (1f - St(.9f, 1f, v)) * fibres;
            return Mathf.Clamp01((rim * (.45f + .55f * gaps) + body * 1.2f) * (.3f + .7f * gaps));
          }, true);
        }
        return tornTex;
      }
    }
    public static Texture2D BandTex {
      get {
        if (!bandTex) {
          var w1 = MakeWave(61, 4, 3, 8, 3);
          bandTex = TexU(256, 32, (u, v) => {
            float edge = St(0f, .14f, v) * (1f - St(.86f, 1f, v));
            // The grain frequencies are 40π and 64π, which are 20 and 32 whole cycles, so the
            // grain tiles along u just like the wave term.
            float grain = .8f + .2f * Mathf.Sin(125.663994f * v) * Mathf.Sin(201.0624f * u);
            float flow = St(.15f, .55f, WaveAt(w1, u, v));
            return Mathf.Clamp01(edge * grain * (.45f + .55f * flow));
          }, true);
        }
        return bandTex;
      }
    }
    public static Texture2D GlassTex {
      get {
        if (!glassTex) {
          var w1 = MakeWave(71, 5, 3, 9, 2);
          glassTex = TexU(64, 128, (u, v) => {
            // Brightest at the left and right edges, as (|u-0.5|*2)^5, plus a rippled term and a
            // floor of 0.08. V is switched to repeat after TexU has clamped it.
            float rim = Mathf.Pow(Mathf.Abs(u - .5f) * 2f, 5f);
            float ripple = Mathf.Pow(WaveAt(w1, v, u), 3f);
            return Mathf.Clamp01(.6f * rim + .38f * ripple + .08f);
          }, false);
          glassTex.wrapModeV = TextureWrapMode.Repeat;
        }
        return glassTex;
      }
    }
    public static Texture2D FurTex {
      get {
        if (!furTex) {
          var w1 = MakeWave(81, 8, 10, 30, 2);
          // Strands come from a high-frequency w1 cubed and are masked by soft edges over the
          // outer 30% of v.
          furTex = TexU(256, 64, (u, v) => {
            float edge = St(0f, .3f, v) * (1f - St(.7f, 1f, v));
            float strands = Mathf.Pow(WaveAt(w1, u, v), 3f);
            return Mathf.Clamp01(edge * strands * 2.2f);
          }, true);
        }
        return furTex;
      }
    }
    /// <summary>圆形烟团：取素材贴图的灰度做内部纹理，取不到时用噪声。</summary>
    public static Texture2D PuffTex {
      get {
        if (puffTex) return puffTex;
        var src = Media.Texture("2efb_hdr_hdr01_00_0.png");
        var px = new Color[128 * 128];
        Color[] sp = null; int sw = 0, sh = 0;
        // GetPixels throws for textures that are not CPU-readable. The catch then leaves sp null,
        // and the interior falls back to noise.
        try {
          if (src) { sp = src.GetPixels(); sw = src.width; sh = src.height; }
        } catch { sp = null; }
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
          float u = x / 127f, v = y / 127f;
          // Nearest-pixel lookup scaled to the source size, so any source resolution works.
          float g = sp != null ? sp[(int)(v * (sh - 1)) * sw + (int)(u * (sw - 1))].grayscale : N2(u, v, 8);
          float dx = u - .5f, dy = v - .5f;
          // The radius is doubled so the disc reaches the texture edge at r=1, and noise roughens
          // it by ±0.175. m is a smoothstep of 1-r, so the centre is opaque and the edge soft.
          float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f + (N2(u, v, 6) - .5f) * .35f;
          float m = Mathf.Clamp01(1f - r); m = m * m * (3f - 2f * m);
          px[y * 128 + x] = new Color(1, 1, 1, Mathf.Clamp01(m * (.25f + 1.1f * g)));
        }
        puffTex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        puffTex.SetPixels(px); puffTex.Apply(true);
        return puffTex;
      }
    }
    /// <summary>把火焰素材转成白色 + 亮度 alpha，便于染色；失败时退回 AirTex。</summary>
    public static Texture2D GrayFlame {
      get {
        if (grayFlame) return grayFlame;
        // Luminance with weights 0.5, 0.4 and 0.1 becomes alpha = clamp(g^1.6 * 1.5): g=0.5 gives
        // about 0.33*1.5 ≈ 0.5, and g=0.8 saturates to 1. The colour stays white so the materials
        // can tint it.
        var src = Media.Texture("2efb_dyn00_0.png");
        try {
          if (src) {
            var sp = src.GetPixels(); int w = src.width, h = src.height;
            var px = new Color[sp.Length];
            for (int i = 0; i < sp.Length; i++) {
              float g = sp[i].r * .5f + sp[i].g * .4f + sp[i].b * .1f;
              px[i] = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Pow(g, 1.6f) * 1.5f));
            }
            grayFlame = new Texture2D(w, h, TextureFormat.RGBA32, true);
            grayFlame.SetPixels(px); grayFlame.Apply(true);
            grayFlame.wrapMode = TextureWrapMode.Repeat;
            return grayFlame;
          }
        } catch (Exception e) {
          Plugin.Log.LogWarning("MIGHTGUY_P6 grayflame " + e.Message);
        }
        // A missing or unreadable source stores AirTex in grayFlame, so later calls return it
        // without trying to load again.
        grayFlame = AirTex;
        return grayFlame;
      }
    }

    // ---- 程序网格（按 key 缓存） ----
    static Mesh Build(string key, List<Vector3> v, List<Vector2> uv, List<Color> c, List<int> t) {
      // Also registers the mesh in shapeMeshes under key, which is how every shape getter finds it
      // later.
      var m = new Mesh { name = "MightGuyShape_" + key };
      m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(c); m.SetTriangles(t, 0);
      m.RecalculateBounds(); m.RecalculateNormals();
      shapeMeshes[key] = m;
      return m;
    }
    public static Mesh ArcMesh(float sweep, float inner) {
      // The key embeds both floats as text, so a call hits the cache only with exactly the same
      // values. There is one step per 6 degrees with a minimum of 8, so a sweep of 210 gives 35
      // quads.
      string key = "arc" + sweep + "_" + inner;
      if (shapeMeshes.TryGetValue(key, out var cached) && cached) return cached;
      int steps = Mathf.Max(8, (int)(sweep / 6f));
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      for (int i = 0; i <= steps; i++) {
        float s = i / (float)steps;
        // Angles run from -sweep up to 0, so the arc ends on +Z (sin 0, cos 1) and extends from
        // there toward -X.
        float ang = (s - 1f) * sweep * Mathf.Deg2Rad;
        var d = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        // Alpha ramps up over the first 55%, scales from 60% to full along the arc and drops off
        // in the last 4%, so the +Z end is the bright head. Inner vertices get 35% of that alpha.
        float a = St(0f, .55f, s) * (1f - St(.96f, 1f, s)) * Mathf.Lerp(.6f, 1f, s);
        v.Add(d * inner); v.Add(d);
        uv.Add(new Vector2(s, 0f)); uv.Add(new Vector2(s, 1f));
        c.Add(new Color(1, 1, 1, a * .35f)); c.Add(new Color(1, 1, 1, a));
        // Each step adds an inner and an outer vertex. From the second step on, two triangles join
        // the previous pair to the current pair.
        if (i > 0) { int k = (i - 1) * 2; t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k + 1); t.Add(k + 3); t.Add(k + 2); }
      }
      return Build(key, v, uv, c, t);
    }
    /// <summary>
    /// A full circle of 64 segments from radius inner to 1, with opaque vertex colours. U runs to
    /// reps around the circle, so a tiled texture repeats reps times; the last vertex duplicates
    /// the first position at u=reps.
    /// </summary>
    public static Mesh RingMesh(float inner, int reps = 3) {
      string key = "ring" + inner + "_" + reps;
      if (shapeMeshes.TryGetValue(key, out var cached) && cached) return cached;
      const int steps = 64;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      for (int i = 0; i <= steps; i++) {
        float s = i / (float)steps;
        float ang = s * Mathf.PI * 2f;
        var d = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        v.Add(d * inner); v.Add(d);
        uv.Add(new Vector2(s * reps, 0f)); uv.Add(new Vector2(s * reps, 1f));
        c.Add(new Color(1, 1, 1, 1)); c.Add(new Color(1, 1, 1, 1));
        if (i > 0) { int k = (i - 1) * 2; t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k + 1); t.Add(k + 3); t.Add(k + 2); }
      }
      return Build(key, v, uv, c, t);
    }
    /// <summary>
    /// Three radii per step (inner, midpoint and 1) with alpha 0, 1 and 0 give a band that is
    /// brightest halfway across. With inner 0.5 the peak sits at 0.75, and v runs 0, 0.5 and 1
    /// across the band.
    /// </summary>
    public static Mesh SoftRingMesh(float inner, int reps = 6) {
      string key = "sring" + inner + "_" + reps;
      if (shapeMeshes.TryGetValue(key, out var cached) && cached) return cached;
      const int steps = 72;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      float[] radii = { inner, (inner + 1f) * .5f, 1f };
      float[] alpha = { 0f, 1f, 0f };
      for (int i = 0; i <= steps; i++) {
        float s = i / (float)steps;
        float ang = s * Mathf.PI * 2f;
        var d = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        for (int r = 0; r < 3; r++) {
          v.Add(d * radii[r]);
          uv.Add(new Vector2(s * reps, r * .5f));
          c.Add(new Color(1, 1, 1, alpha[r]));
        }
        if (i > 0) {
          // k is the first of the previous step's three vertices. The inner loop adds one quad
          // between the inner and middle rings and one between the middle and outer rings, four
          // triangles per step.
          int k = (i - 1) * 3;
          for (int r = 0; r < 2; r++) {
            t.Add(k + r); t.Add(k + r + 1); t.Add(k + r + 3);
            t.Add(k + r + 1); t.Add(k + r + 4); t.Add(k + r + 3);
          }
        }
      }
      return Build(key, v, uv, c, t);
    }
    /// <summary>
    /// The apex is at the origin and the cone opens along -Z to radius 1 at z=-1. The radius
    /// follows k^0.7, so it flares quickly. Alpha fades in over the first 12% and out from 45% to
    /// the open end.
    /// </summary>
    public static Mesh ConeMesh() {
      if (shapeMeshes.TryGetValue("cone", out var cached) && cached) return cached;
      const int around = 32, rings = 8;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      for (int r = 0; r <= rings; r++) for (int i = 0; i <= around; i++) {
        float s = i / (float)around, k = r / (float)rings;
        float ang = s * Mathf.PI * 2f;
        float rad = Mathf.Pow(k, .7f);
        v.Add(new Vector3(Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad, -k));
        uv.Add(new Vector2(s * 2f, k));
        c.Add(new Color(1, 1, 1, St(0f, .12f, k) * (1f - St(.45f, 1f, k))));
        if (i > 0 && r > 0) {
          int a = r * (around + 1) + i, b = a - 1, up = a - (around + 1), ub = up - 1;
          t.Add(ub); t.Add(up); t.Add(a); t.Add(ub); t.Add(a); t.Add(b);
        }
      }
      return Build("cone", v, uv, c, t);
    }
    /// <summary>
    /// A hollow square tube along +Z built one face at a time. Each face tapers from 0.28 wide at
    /// z=0 to 1 at z=1, and alpha fades in over the first 8% and out after 55%.
    /// </summary>
    public static Mesh RayMesh() {
      if (shapeMeshes.TryGetValue("ray", out var cached) && cached) return cached;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      const int steps = 6;
      Vector2[] corners = { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
      for (int side = 0; side < 4; side++) {
        var a = corners[side]; var b = corners[(side + 1) % 4];
        int start = v.Count;
        for (int i = 0; i <= steps; i++) {
          float s = i / (float)steps;
          float w = Mathf.Lerp(.28f, 1f, s);
          float al = St(0f, .08f, s) * (1f - St(.55f, 1f, s));
          v.Add(new Vector3(a.x * w, a.y * w, s)); v.Add(new Vector3(b.x * w, b.y * w, s));
          uv.Add(new Vector2(0f, s)); uv.Add(new Vector2(1f, s));
          c.Add(new Color(1, 1, 1, al)); c.Add(new Color(1, 1, 1, al));
          if (i > 0) { int k = start + (i - 1) * 2; t.Add(k); t.Add(k + 2); t.Add(k + 1); t.Add(k + 1); t.Add(k + 2); t.Add(k + 3); }
        }
      }
      return Build("ray", v, uv, c, t);
    }
    /// <summary>
    /// A ribbon that winds turns times around Z while moving from z=0 to 1, its radius shrinking
    /// from 1 to endR. There are 40 steps per turn with a minimum of 24, so 2.5 turns gives 100.
    /// </summary>
    public static Mesh HelixMesh(float turns, float endR, float w) {
      string key = "helix" + turns + "_" + endR + "_" + w;
      if (shapeMeshes.TryGetValue(key, out var cached) && cached) return cached;
      int steps = Mathf.Max(24, (int)(turns * 40f));
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      for (int i = 0; i <= steps; i++) {
        float s = i / (float)steps;
        float ang = s * turns * Mathf.PI * 2f;
        float rad = Mathf.Lerp(1f, endR, s);
        var d = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
        var ctr = d * rad + Vector3.forward * s;
        float a = St(0f, .08f, s) * (1f - St(.7f, 1f, s));
        // Each vertex pair spans w along Z plus a small radial offset, which tilts the ribbon
        // slightly outward.
        v.Add(ctr - Vector3.forward * w * .5f - d * w * .25f);
        v.Add(ctr + Vector3.forward * w * .5f + d * w * .25f);
        uv.Add(new Vector2(s * turns * 2f, 0f)); uv.Add(new Vector2(s * turns * 2f, 1f));
        c.Add(new Color(1, 1, 1, a)); c.Add(new Color(1, 1, 1, a));
        if (i > 0) { int k = (i - 1) * 2; t.Add(k); t.Add(k + 1); t.Add(k + 2); t.Add(k + 1); t.Add(k + 3); t.Add(k + 2); }
      }
      return Build(key, v, uv, c, t);
    }
    /// <summary>
    /// Hemisphere of radius 1 with 40x12 segments and u repeating three times around. The -0.08
    /// shift places the rim slightly below the pivot.
    /// </summary>
    public static Mesh DomeMesh() {
      if (shapeMeshes.TryGetValue("dome", out var cached) && cached) return cached;
      const int around = 40, rings = 12;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var t = new List<int>();
      for (int r = 0; r <= rings; r++) for (int i = 0; i <= around; i++) {
        float s = i / (float)around, k = r / (float)rings;
        float yaw = s * Mathf.PI * 2f, lat = k * Mathf.PI * .5f;
        v.Add(new Vector3(Mathf.Cos(yaw) * Mathf.Cos(lat), Mathf.Sin(lat) - .08f, Mathf.Sin(yaw) * Mathf.Cos(lat)));
        uv.Add(new Vector2(s * 3f, k));
        c.Add(new Color(1, 1, 1, 1));
        if (i > 0 && r > 0) {
          int a = r * (around + 1) + i, b = a - 1, up = a - (around + 1), ub = up - 1;
          t.Add(ub); t.Add(a); t.Add(up); t.Add(ub); t.Add(b); t.Add(a);
        }
      }
      return Build("dome", v, uv, c, t);
    }
    /// <summary>
    /// Unit quad centred on its pivot, unlike StrokeMesh, which starts at the pivot.
    /// </summary>
    public static Mesh CardMesh() {
      if (shapeMeshes.TryGetValue("card", out var cached) && cached) return cached;
      var v = new List<Vector3> { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f) };
      var uv = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
      var c = new List<Color> { Color.white, Color.white, Color.white, Color.white };
      var t = new List<int> { 0, 2, 1, 0, 3, 2 };
      return Build("card", v, uv, c, t);
    }
    /// <summary>
    /// Runs from x=0 to 1, so scaling x stretches it forward from the pivot. Stroke depends on this
    /// to begin each line exactly at from.
    /// </summary>
    public static Mesh StrokeMesh() {
      if (shapeMeshes.TryGetValue("stroke", out var cached) && cached) return cached;
      var v = new List<Vector3> { new Vector3(0f, -.5f, 0f), new Vector3(1f, -.5f, 0f), new Vector3(1f, .5f, 0f), new Vector3(0f, .5f, 0f) };
      var uv = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
      var c = new List<Color> { Color.white, Color.white, Color.white, Color.white };
      var t = new List<int> { 0, 2, 1, 0, 3, 2 };
      return Build("stroke", v, uv, c, t);
    }

    // ---- 网格特效材质（按 key 缓存） ----
    public static Material ShapeMat(string key, Texture tex, bool add, int queue = 3001, float soft = 0f, bool overlay = false) {
      if (shapeMats.TryGetValue(key, out var m) && m) return m;
      m = add ? Fx.Additive(tex) : Fx.AlphaTex(tex);
      m = Fx.Soft3D(m, soft > 0f ? soft : 0f, queue, true);
      if (soft <= 0f) {
        m.DisableKeyword("SOFTPARTICLES_ON");
        m.SetFloat("_InvFade", 0f);
      }
      if (overlay) m.SetInt("_ZTest", (int)CompareFunction.Always);
      return shapeMats[key] = m;
    }
    /// <summary>
    /// The queue numbers fix the draw order among these shape materials. For example, MInkAdd
    /// (3011) draws after MInk (3010), and MTornDust (2995) before all the others.
    /// </summary>
    public static Material MAir => ShapeMat("air", AirTex, true, 3004, 0f, false);
    public static Material MAirDark => ShapeMat("airdark", AirTex, false, 3003, 0f, false);
    public static Material MInk => ShapeMat("ink", InkTex, false, 3010, 0f, false);
    public static Material MInkAdd => ShapeMat("inkadd2", SmoothStreak, true, 3011, 0f, false);
    public static Material MTorn => ShapeMat("torn", TornTex, true, 3005, 0f, false);
    public static Material MTornDust => ShapeMat("torndust", TornTex, false, 2995, 1.2f, false);
    public static Material MBand => ShapeMat("band", BandTex, false, 3006, 0f, false);
    public static Material MGlass => ShapeMat("glass", GlassTex, true, 3007, 0f, false);
    public static Material MFlame => ShapeMat("flame", GrayFlame, true, 3008, 0f, false);
    public static Material MFlameA => ShapeMat("flameA", GrayFlame, false, 3002, 0f, false);
    public static Material MFur => ShapeMat("fur", FurTex, true, 3006, 0f, false);
    public static Material MCloud => ShapeMat("cloud", StormTex("2efb_hdr_hdr01_00_0.png"), true, 3004, 0f, false);
    public static Material MCloudA => ShapeMat("cloudA", StormTex("2efb_hdr_hdr01_00_0.png"), false, 3003, 0f, false);
    public static Material MBrush => ShapeMat("brush", StormTex("2efb_hdr_tailbl_0.png"), false, 3009, 0f, false);
    public static Material MPuff => ShapeMat("puff", PuffTex, true, 3005, 0f, false);
    public static Material MPuffA => ShapeMat("puffA", PuffTex, false, 3004, 0f, false);

    /// <summary>游戏自带的扭曲材质，只尝试加载一次。</summary>
    public static Material Distort {
      get {
        // Loaded once through Addressables with a blocking wait. distortTried blocks retries, so a
        // failed load leaves null for the rest of the session; ShockDome and PressureBlast check
        // for that before using it.
        if (distort || distortTried) return distort;
        distortTried = true;
        try {
          distort = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matDistortionFaded.mat").WaitForCompletion();
        } catch (Exception e) {
          Plugin.Log.LogWarning("MIGHTGUY_P6 distortion " + e.Message);
        }
        return distort;
      }
    }

    public static void PrewarmShapes() {
      // Builds the listed meshes and materials ahead of use. A shape requested later with other
      // parameters still builds on its first call, because its cache key differs.
      _ = new object[] { MAir, MAirDark, MInk, MInkAdd, MTorn, MTornDust, MBand, MGlass, MFlame, MFlameA, MFur, MCloud, MCloudA, MBrush, Distort,
        ArcMesh(210f, .35f), ArcMesh(150f, .45f), ArcMesh(300f, .55f), RingMesh(.55f, 3), RingMesh(.8f, 4), ConeMesh(), RayMesh(),
        HelixMesh(2.5f, .35f, .5f), HelixMesh(1.5f, .6f, .35f), DomeMesh(), StrokeMesh(), CardMesh(), MPuff, MPuffA, MangaHit.FocusMat() };
      TweenShape.Warm(160);
    }

    /// <summary>沿 along 方向、正面尽量朝向镜头的朝向。</summary>
    public static Quaternion AlongCam(Vector3 at, Vector3 along) {
      // Local Z faces the camera, flattened onto the plane perpendicular to along, and local Y is
      // Cross(toCam, along). Local X then equals along exactly, since cross(cross(t, a), t) = a
      // for a unit t perpendicular to a, so StrokeMesh's +X runs along the stroke while its face
      // turns toward the camera.
      var cam = Fx.Cam();
      var toCam = cam ? cam.transform.position - at : Vector3.up;
      toCam = Vector3.ProjectOnPlane(toCam, along);
      // When the camera lies on the stroke line the projection vanishes; world up, then forward,
      // are tried as fallbacks.
      if (toCam.sqrMagnitude < .0001f) toCam = Vector3.ProjectOnPlane(Vector3.up, along);
      if (toCam.sqrMagnitude < .0001f) toCam = Vector3.forward;
      toCam.Normalize();
      return Quaternion.LookRotation(toCam, Vector3.Cross(toCam, along.normalized));
    }

    /// <summary>一笔速度线（墨色或加亮），朝镜头展开。</summary>
    public static void Stroke(Vector3 from, Vector3 dir, float len, float w, Color c, float life, bool ink, float travel = 0f) {
      // Zero-length directions are ignored. The shape moves travel units along dir while it grows
      // from 55% to full length and its width narrows to 70%.
      if (dir.sqrMagnitude < 1e-6f) return;
      dir.Normalize();
      var rot = AlongCam(from + dir * len * .5f, dir);
      TweenShape.Play(StrokeMesh(), ink ? MInk : MInkAdd, from, from + dir * travel, rot, rot,
        new Vector3(len * .55f, w, 1f), new Vector3(len, w * .7f, 1f), c, life, .08f, .35f, 2f, false, false);
    }

    /// <summary>撕裂状冲击环，法线方向随机自转。</summary>
    public static TweenShape TornRing(Vector3 p, Vector3 normal, float r0, float r1, Color c, float life, bool dust = false, float inner = .55f) {
      // Turns the mesh's Y axis to the normal, or to world up if the normal is near zero, adds a
      // random spin, and twists by up to ±25° over its life. Alpha is reduced to 85%.
      var rot = Quaternion.FromToRotation(Vector3.up, normal.sqrMagnitude > .0001f ? normal.normalized : Vector3.up)
        * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
      c.a *= .85f;
      var s = TweenShape.Play(RingMesh(inner, 3), dust ? MTornDust : MTorn, p, p, rot,
        rot * Quaternion.Euler(0f, UnityEngine.Random.Range(-25f, 25f), 0f),
        Vector3.one * r0, Vector3.one * r1, c, life, .04f, .35f, 1.6f, false, false);
      // A null shape is returned as it is; otherwise EndOnFade is chained on before returning.
      if (!s) return s;
      return s.EndOnFade(2, 2.6f);
    }

    /// <summary>围绕法线放射的一圈墨线。</summary>
    public static void InkBurst(Vector3 p, Vector3 normal, int n, float r0, float len, float w, float life) {
      // side starts as a vector perpendicular to normal, with right used when normal is vertical.
      // Rotating it around normal spreads n strokes evenly, jittered by ±14°. Each starts 0.8-1.2
      // times r0 out and travels 30% of its own length outward.
      var side = Vector3.Cross(normal, Vector3.up);
      if (side.sqrMagnitude < .001f) side = Vector3.Cross(normal, Vector3.right);
      side.Normalize();
      for (int i = 0; i < n; i++) {
        var d = Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-14f, 14f), normal) * side;
        float l = len * UnityEngine.Random.Range(.6f, 1.15f);
        Stroke(p + d * r0 * UnityEngine.Random.Range(.8f, 1.2f), d, l, w * UnityEngine.Random.Range(.7f, 1.2f),
          new Color(0f, 0f, 0f, .95f), life * UnityEngine.Random.Range(.8f, 1.1f), true, l * .3f);
      }
    }

    /// <summary>半球冲击波，可选实体层与扭曲层。</summary>
    public static void ShockDome(Vector3 ground, float r1, Color c, float life, bool distortion, Color? body = null) {
      // The outer dome uses MCloud. An optional body colour adds a slightly smaller MCloudA layer
      // with 90% of the life. The distortion dome plays only when requested and Distort has
      // loaded.
      ShockDomeFx.Play(ground, r1, c, life, MCloud, 3f, 0f);
      if (body.HasValue) ShockDomeFx.Play(ground, r1 * .97f, body.Value, life * .9f, MCloudA, 1.3f, .2f);
      if (distortion && Distort)
        TweenShape.Play(DomeMesh(), Distort, ground, ground, Quaternion.identity, Quaternion.identity,
          Vector3.one * r1 * .2f, Vector3.one * r1 * 1.05f, Color.white, life * .8f, .05f, .5f, 2.2f, false, true);
    }

    public static void FlickerVanish(Vector3 core, Vector3 travel, GuyForm f, Vector3 ground, bool onGround) {
      // The departure puff lands at the ground point when grounded, otherwise at the core.
      var d = travel.sqrMagnitude > .01f ? travel.normalized : Vector3.forward;
      FlickerUp(core, f, false);
      Puff(onGround ? ground : core, d, f, onGround);
    }
    public static void FlickerAppear(Vector3 core, Vector3 travel, GuyForm f, Vector3 ground, bool onSurface) {
      // The arrival puff uses the same placement but is pushed against the travel direction.
      var d = travel.sqrMagnitude > .01f ? travel.normalized : Vector3.forward;
      FlickerUp(core, f, true);
      Puff(onSurface ? ground : core, -d, f, onSurface);
    }
    static void Puff(Vector3 p, Vector3 d, GuyForm f, bool surface) {
      // Surface puffs are 9 dust particles flattened to 30% height; air puffs are 6 pale steam
      // particles. Both drift away from d at 2 and rise 0.8.
      var c = surface ? new Color(.78f, .74f, .68f, .55f) : new Color(.9f, .93f, .96f, .45f);
      for (int i = 0; i < (surface ? 9 : 6); i++) {
        var r = UnityEngine.Random.insideUnitSphere;
        if (surface) r.y = Mathf.Abs(r.y) * .3f;
        EmitC(surface ? Dust : Steam, p + r * .4f + Vector3.up * .15f,
          r * UnityEngine.Random.Range(2.5f, 5f) - d * 2f + Vector3.up * .8f,
          UnityEngine.Random.Range(.8f, 1.4f), UnityEngine.Random.Range(.35f, .55f), c);
      }
    }

    /// <summary>命中点：撕裂环 + 墨线 + 空气锥 + 蒸汽；向下打时只留墨线。</summary>
    public static void ImpactLook(Vector3 p, Vector3 dir, float scale, float key) {
      var c = FormColor(key);
      dir = dir.sqrMagnitude > .0001f ? dir.normalized : Vector3.up;
      // A direction with y below -0.25 counts as down. Down hits skip the torn rings, air cone and
      // steam. Ink is still drawn while y > -0.3, so y = -0.28 gets only ink and y = -0.5 draws
      // nothing.
      bool down = dir.y < -.25f;
      if (!down) {
        // The outer ring's colour blends the form tint halfway toward white.
        TornRing(p, dir, .4f * scale, 4.6f * scale,
          new Color(Mathf.Lerp(c.r, 1f, .5f), Mathf.Lerp(c.g, 1f, .5f), Mathf.Lerp(c.b, 1f, .5f), .95f), .32f, false, .62f);
        TornRing(p, dir, .3f * scale, 3.1f * scale, new Color(0f, 0f, 0f, .6f), .26f, true, .8f);
      }
      if (dir.y > -.3f) InkBurst(p, dir, 9, .55f * scale, 2.4f * scale, .16f * scale, .22f);
      if (down) return;
      // ConeMesh opens along -Z, so LookRotation(-dir) makes the cone flare along dir.
      var rot = Quaternion.LookRotation(-dir);
      TweenShape.Play(ConeMesh(), MAir, p - dir * .3f, p + dir * .6f, rot, rot,
        new Vector3(.6f, .6f, .6f) * scale, new Vector3(2.6f, 2.6f, 3.4f) * scale, new Color(1f, 1f, 1f, .7f),
        .22f, .03f, .3f, 2f, false, false)?.UV(new Vector2(1f, 1f), new Vector2(0f, -5f)).EndOnFade(1, 1.8f);
      for (int i = 0; i < 5; i++)
        EmitC(Steam, p, UnityEngine.Random.insideUnitSphere * 3f + dir * 2f, 1.1f * scale, .4f, new Color(1f, 1f, 1f, .4f));
    }

    /// <summary>压力波：高阶时落在原地（地面环 + 地裂），否则沿方向排出撕裂环与速度线。</summary>
    public static void PressureLook(Vector3 origin, Vector3 start, float scale, float key) {
      var c = FormColor(key);
      var delta = start - origin;
      // len is floored at 0.5. When start equals origin, d becomes the zero vector instead of a
      // division by zero.
      float len = Mathf.Max(.5f, delta.magnitude);
      var d = delta / len;
      // Keys of 16.5 and above take the stationary ground burst and return; all others draw along
      // the path.
      bool grounded = key >= 16.5f;
      var tint = new Color(Mathf.Lerp(c.r, 1f, .35f), Mathf.Lerp(c.g, 1f, .35f), Mathf.Lerp(c.b, 1f, .35f), .9f);
      if (grounded) {
        var at = origin;
        TornRing(at + Vector3.up * .1f, Vector3.up, .5f * scale, 6.5f * scale, tint, .45f, false, .6f);
        TornRing(at + Vector3.up * .08f, Vector3.up, .4f * scale, 5f * scale, new Color(.72f, .66f, .58f, .7f), .6f, true, .5f);
        Crack(at, Vector3.up, 3.2f * scale);
        for (int i = 0; i < 10; i++) {
          var xy = UnityEngine.Random.insideUnitCircle.normalized;
          DustPuff(at + new Vector3(xy.x, .2f, xy.y), new Vector3(xy.x, .5f, xy.y) * UnityEngine.Random.Range(5f, 9f),
            UnityEngine.Random.Range(1f, 1.8f), .7f);
        }
        ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = .9f * scale, frequency = 24f }, .22f, 25f, true);
        return;
      }
      // Ground rings are added only when ground lies within 4 units vertically of origin. Each
      // ring probes the ground again at 25%, 55% and 85% along the path.
      if (Mathf.Abs(Combat.Ground(origin + Vector3.up * 1.5f, 6f).y - origin.y) < 4f) {
        for (int i = 0; i < 3; i++)
          TornRing(Combat.Ground(origin + d * len * (.25f + .3f * i) + Vector3.up * 2f, 7f) + Vector3.up * .1f, Vector3.up,
            .4f, (2f + i * .8f) * scale, new Color(.74f, .68f, .6f, .7f), .45f + i * .08f, true, .45f);
      }
      // Three air rings at 20%, 50% and 80% of the path, each larger and longer-lived than the
      // last.
      for (int i = 0; i < 3; i++)
        TornRing(origin + d * len * (.2f + .3f * i), d, .5f * scale, (2.6f + i * .7f) * scale, tint, .3f + .06f * i, false, .66f);
      var side = Vector3.Cross(Vector3.up, d);
      if (side.sqrMagnitude < .01f) side = Vector3.right;
      side.Normalize();
      var up = Vector3.Cross(d, side);
      for (int i = 0; i < 7; i++) {
        var off = (side * UnityEngine.Random.Range(-1f, 1f) + up * UnityEngine.Random.Range(-.8f, .8f)) * 1.6f * scale;
        // The first two strokes are black ink; the other five use the tint.
        Stroke(origin + off, d, UnityEngine.Random.Range(3f, 6f) * scale, UnityEngine.Random.Range(.06f, .12f) * scale,
          i < 2 ? new Color(0f, 0f, 0f, .85f) : tint, .26f, i < 2, len * .7f);
      }
      ShakeEmitter.CreateSimpleShakeEmitter(origin, new Wave { amplitude = .8f * scale, frequency = 24f }, .2f, 25f, true);
    }

    /// <summary>玻璃光束：一道主光 + 七道错开的斜光 + 墨线。</summary>
    public static void SekizoRays(Vector3 o, Vector3 dir, float len, float width) {
      // Each ray grows from half width and 12% length to full size while moving 0.4 along d. A
      // positive delay postpones its start.
      void Ray(Vector3 from, Vector3 d, float l, float w, float roll, float life, float alpha, float delay) {
        var rot = Quaternion.LookRotation(d) * Quaternion.Euler(0f, 0f, roll);
        var s = TweenShape.Play(RayMesh(), MGlass, from, from + d * .4f, rot, rot,
          new Vector3(w * .5f, w * .5f, l * .12f), new Vector3(w, w, l), new Color(1f, .97f, .95f, alpha),
          life, .02f, .4f, 6f, false, false);
        if (s) {
          s.UV(new Vector2(1f, 2f), new Vector2(0f, -6f));
          if (delay > 0f) s.Delay(delay);
        }
      }
      dir.Normalize();
      var side = Vector3.Cross(dir, Vector3.up);
      if (side.sqrMagnitude < .01f) side = Vector3.Cross(dir, Vector3.right);
      side.Normalize();
      var up = Vector3.Cross(dir, side);
      Ray(o, dir, len, width * .2f, UnityEngine.Random.Range(0f, 90f), .4f, .7f, 0f);
      // Seven side rays are spread around dir with ±20° jitter and tilted 8-22° off it. Each waits
      // i*0.018 s, so the last starts about 0.11 s after the first.
      for (int n = 7, i = 0; i < n; i++) {
        float tilt = UnityEngine.Random.Range(8f, 22f);
        var axis = Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-20f, 20f), dir) * side;
        var rd = Quaternion.AngleAxis(tilt, axis) * dir;
        // off is the sideways part of the tilt, so each side ray starts on its own side of the
        // main beam.
        var off = Vector3.ProjectOnPlane(rd - dir, dir).normalized;
        Ray(o + off * width * .25f, rd, len * UnityEngine.Random.Range(.35f, .8f), width * UnityEngine.Random.Range(.12f, .24f),
          UnityEngine.Random.Range(0f, 90f), UnityEngine.Random.Range(.3f, .4f), UnityEngine.Random.Range(.6f, .9f), i * .018f);
      }
      for (int i = 0; i < 4; i++) {
        var off = (side * UnityEngine.Random.Range(-1f, 1f) + up * UnityEngine.Random.Range(-1f, 1f)) * width * .5f;
        Stroke(o + off, dir, UnityEngine.Random.Range(4f, 8f), .1f, new Color(0f, 0f, 0f, .8f), .2f, true, len * .5f);
      }
    }

    /// <summary>开门爆发（网格版）：环绕的火焰/烟焰 + 地裂 + 尘土 + 墨线 + 蒸汽 + 震屏。</summary>
    public static void GateBurstMesh(CharacterBody b, GuyForm to) {
      if (!b) return;
      bool eighth = to == GuyForm.Eighth;
      var core = b.corePosition;
      var foot = b.footPosition;
      RaycastHit hit;
      // Probes 6 units down from the core. A hit gives the crack its position and surface normal;
      // without one there is no crack, and the dust uses the foot position.
      bool hasGround = Physics.Raycast(core, Vector3.down, out hit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
      var ground = hasGround ? hit.point : foot;
      var tint = eighth ? new Color(1f, .3f, .15f, .95f) : new Color(.75f, .92f, 1f, .95f);
      // Eighth spreads 13 flames evenly from a random start angle, with two of every three using
      // FireRed; other forms get 9 SmokeFlame puffs.
      int n = eighth ? 13 : 9;
      float start = UnityEngine.Random.Range(0f, 360f);
      for (int k = 0; k < n; k++) {
        float yaw = start + k * 360f / n + UnityEngine.Random.Range(-10f, 10f);
        var d = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        var at = core + d * UnityEngine.Random.Range(.3f, .9f) + Vector3.up * UnityEngine.Random.Range(-.9f, .6f);
        float s = UnityEngine.Random.Range(1.1f, 2.8f) * (eighth ? 1.2f : 1f);
        bool fire = eighth && k % 3 != 0;
        var mat = fire ? FireRed : SmokeFlame;
        var col = eighth ? (k % 3 != 0 ? new Color(1f, 1f, 1f, .95f) : new Color(1f, .75f, .7f, .85f)) : new Color(.7f, .9f, 1f, .9f);
        QuadAnim.Play(mat, at, at + d * UnityEngine.Random.Range(2f, 5f) + Vector3.up * UnityEngine.Random.Range(1f, 3.5f),
          new Vector3(s * .8f, s, 1f), new Vector3(s * 1.5f, s * 1.8f, 1f), Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-35f, 35f)),
          true, col, UnityEngine.Random.Range(.35f, .6f), fire ? 8 : 4, fire ? 8 : 4);
      }
      if (hasGround) Crack(ground, hit.normal, eighth ? 9f : 6f);
      for (int i = 0; i < 16; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        DustPuff(ground + new Vector3(xy.x, .2f, xy.y) * 1.2f, new Vector3(xy.x, .25f, xy.y) * UnityEngine.Random.Range(9f, 16f),
          UnityEngine.Random.Range(1.4f, 2.4f), .8f);
      }
      // The ink burst's normal is the reverse of the camera's forward, so the lines radiate in the
      // screen plane; without a camera, world up is used.
      InkBurst(core, Fx.Cam() ? -Fx.Cam().transform.forward : Vector3.up, eighth ? 14 : 10, 1.4f, eighth ? 4.2f : 3.2f, .22f, .28f);
      for (int i = 0; i < (eighth ? 30 : 20); i++) {
        var u = UnityEngine.Random.onUnitSphere;
        EmitC(Steam, core + u * .6f, u * UnityEngine.Random.Range(7f, 14f) + Vector3.up * 4f,
          UnityEngine.Random.Range(1.4f, 2.2f), UnityEngine.Random.Range(.6f, .9f), new Color(tint.r, tint.g, tint.b, .55f));
      }
      if (eighth) Fx.Debris(ground, 1.5f, 10, 12f, 1.1f);
      ShakeEmitter.CreateSimpleShakeEmitter(core, new Wave { amplitude = eighth ? 3f : 1.8f, frequency = 18f }, eighth ? .6f : .45f, 50f, true);
    }

    /// <summary>落地重击：地裂 + 尘环 + 放射尘土 + 墨线 + 碎石 + 震屏。</summary>
    public static void LotusLanding(Vector3 p, float radius) {
      // Every piece is placed at the ground found below p. The crack is requested at 0.95*radius
      // and then goes through Crack's growth and cap.
      var fr = Combat.Ground(p + Vector3.up * 2f, 10f);
      Crack(fr, Vector3.up, radius * .95f);
      TornRing(fr + Vector3.up * .12f, Vector3.up, .6f, radius * 1.05f, new Color(.72f, .66f, .58f, .85f), .9f, true, .4f);
      for (int i = 0; i < 26; i++) {
        float a = i / 26f * Mathf.PI * 2f;
        var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        DustPuff(fr + d * UnityEngine.Random.Range(.8f, 2f) + Vector3.up * .3f,
          d * UnityEngine.Random.Range(10f, 18f) + Vector3.up * UnityEngine.Random.Range(2f, 6f),
          UnityEngine.Random.Range(1.8f, 3.2f), UnityEngine.Random.Range(.8f, 1.2f));
      }
      for (int i = 0; i < 8; i++)
        DustPuff(fr + UnityEngine.Random.insideUnitSphere * .8f,
          Vector3.up * UnityEngine.Random.Range(6f, 12f) + UnityEngine.Random.insideUnitSphere * 2f,
          UnityEngine.Random.Range(1.6f, 2.6f), 1.1f);
      InkBurst(fr + Vector3.up * 1.2f, Fx.Cam() ? -Fx.Cam().transform.forward : Vector3.up, 12, 1.2f, 3.8f, .22f, .26f);
      Fx.Debris(fr, 1.2f, 14, 13f, 1.2f);
      ShakeEmitter.CreateSimpleShakeEmitter(fr, new Wave { amplitude = 3f, frequency = 16f }, .5f, 60f, true);
    }

    /// <summary>暗夜蓄势：红焰从外往内收拢，偶尔一道墨线。</summary>
    public static void NightBuild(Vector3 p, Vector3 dir, float k) {
      // The count is 2 + (int)(3k). The spawn distance shrinks as k grows: the 4-7 range is scaled
      // by 1.2 - 0.4k, which is 0.8 at k=1. Each flame shrinks as it moves to within 0.3 of p, so
      // the flames read as being pulled inward.
      for (int i = 0; i < 2 + (int)(k * 3f); i++) {
        var d = UnityEngine.Random.onUnitSphere;
        var at = p + d * UnityEngine.Random.Range(4f, 7f) * (1.2f - .4f * k);
        float s = UnityEngine.Random.Range(1.2f, 2f);
        QuadAnim.Play(FireRed, at, p + d * .3f, new Vector3(s, s * 1.4f, 1f), new Vector3(s * .4f, s * .6f, 1f),
          Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)), true, new Color(1f, 1f, 1f, .9f), .22f, 8, 8);
      }
      // About half the calls add one ink stroke that starts 6 units out and points back toward p.
      if (UnityEngine.Random.value < .5f) {
        var d = UnityEngine.Random.onUnitSphere;
        Stroke(p + d * 6f, -d, UnityEngine.Random.Range(3f, 5f), .14f, new Color(0f, 0f, 0f, .9f), .18f, true, 4f);
      }
    }

    /// <summary>暗夜大爆发：全屏闪光 + 火柱与蘑菇云 + 红色冲击 + 烟尘 + 墨线 + 地裂 + 强震屏；离地太远时只在空中爆开。</summary>
    public static void NightBlastMesh(Vector3 p, Vector3 dir, float r) {
      // Ground within 6 units vertically counts as grounded. Otherwise fr becomes p, the ground
      // layers, crack and dust ring are skipped, and a spherical steam burst replaces the radial
      // one.
      var fr = Combat.Ground(p + Vector3.up * 2f, 16f);
      bool onGround = Mathf.Abs(fr.y - p.y) < 6f;
      if (!onGround) fr = p;
      var cam = Fx.Cam();
      // Two large additive quads 4 units in front of the camera flash the view, white first and
      // then a longer orange glow.
      if (cam) {
        var at = cam.transform.position + cam.transform.forward * 4f;
        QuadAnim.Play(SoftAdd, at, at, Vector3.one * 26f, Vector3.one * 30f, Quaternion.identity, true, new Color(1f, .97f, .9f, .95f), .2f);
        QuadAnim.Play(SoftAdd, at, at, Vector3.one * 30f, Vector3.one * 34f, Quaternion.identity, true, new Color(1f, .55f, .3f, .6f), .45f);
      }
      for (int i = 0; i < 7; i++) {
        var o = UnityEngine.Random.insideUnitSphere * 2f;
        float s = UnityEngine.Random.Range(4f, 6f);
        QuadAnim.Play(FireOrangeAdd, p + o, p + o * 2.5f + Vector3.up * UnityEngine.Random.Range(4f, 8f), Vector3.one * s, Vector3.one * s * 3.2f,
          Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)), true, new Color(1f, .8f, .6f, 1f), UnityEngine.Random.Range(.7f, 1f), 4, 8);
      }
      for (int i = 0; i < 8; i++) {
        float s = UnityEngine.Random.Range(4.5f, 6.5f);
        var at = fr + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up;
        QuadAnim.Play(FireRed, at, at + Vector3.up * UnityEngine.Random.Range(10f, 16f), new Vector3(s * .7f, s, 1f), new Vector3(s, s * 2.2f, 1f),
          Quaternion.identity, true, new Color(1f, 1f, 1f, .95f), UnityEngine.Random.Range(.8f, 1.1f), 8, 8);
      }
      // top sits 16 above the anchor. Orange puffs spread from 6 below it outward by 7 to 11
      // units, and dark steam builds a cap around it.
      var top = fr + Vector3.up * 16f;
      for (int i = 0; i < 10; i++) {
        var d = Quaternion.Euler(0f, i * 36f + UnityEngine.Random.Range(-10f, 10f), 0f) * Vector3.forward;
        float s = UnityEngine.Random.Range(5f, 7f);
        QuadAnim.Play(FireOrange, top - Vector3.up * 6f + d * 2f, top + d * UnityEngine.Random.Range(7f, 11f) + Vector3.up * UnityEngine.Random.Range(-1f, 2f),
          Vector3.one * s, Vector3.one * s * 2f, Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)), true,
          new Color(1f, .9f, .85f, .9f), UnityEngine.Random.Range(.9f, 1.3f), 4, 8);
      }
      for (int i = 0; i < 10; i++) {
        var q = UnityEngine.Random.insideUnitCircle * 6f;
        SteamPuff(top + new Vector3(q.x, UnityEngine.Random.Range(-3f, 2f), q.y), new Vector3(q.x, 4f, q.y) * .8f,
          UnityEngine.Random.Range(7f, 10f), UnityEngine.Random.Range(1.6f, 2.2f), new Color(.18f, .09f, .07f, .6f));
      }
      for (int i = 0; i < 7; i++) {
        var q = UnityEngine.Random.insideUnitCircle * 2.5f;
        SteamPuff(fr + new Vector3(q.x, 2f + i * 1.8f, q.y), Vector3.up * UnityEngine.Random.Range(6f, 10f),
          UnityEngine.Random.Range(5f, 7f), UnityEngine.Random.Range(1.3f, 1.8f), new Color(.2f, .1f, .08f, .55f));
      }
      if (onGround) {
        for (int i = 0; i < 12; i++) {
          var d = Quaternion.Euler(0f, i * 30f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward;
          float s = UnityEngine.Random.Range(3.4f, 5f);
          var at = fr + d * UnityEngine.Random.Range(1f, 3f) + Vector3.up;
          QuadAnim.Play(FireRed, at, at + d * r * UnityEngine.Random.Range(.35f, .6f) + Vector3.up * UnityEngine.Random.Range(1f, 3f),
            new Vector3(s * .7f, s, 1f), new Vector3(s * 1.4f, s * 2f, 1f), Quaternion.identity, true,
            new Color(1f, 1f, 1f, .95f), UnityEngine.Random.Range(.6f, .9f), 8, 8);
        }
      }
      // Eighteen flames stream along dir, with every third one a brighter additive puff.
      for (int i = 0; i < 18; i++) {
        var o = UnityEngine.Random.insideUnitSphere * 1.5f;
        float s = UnityEngine.Random.Range(2.5f, 4.5f);
        var at = p + o;
        QuadAnim.Play(i % 3 == 0 ? FireOrangeAdd : FireRed, at, at + dir * UnityEngine.Random.Range(14f, 26f) + o * 2f,
          Vector3.one * s, Vector3.one * s * 2f, Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)), true,
          i % 3 == 0 ? new Color(1f, .85f, .7f, 1f) : new Color(1f, 1f, 1f, .95f), UnityEngine.Random.Range(.3f, .45f), i % 3 == 0 ? 4 : 8, 8);
      }
      for (int i = 0; i < 10; i++)
        Stroke(p + UnityEngine.Random.insideUnitSphere * 2f, dir, UnityEngine.Random.Range(8f, 14f), UnityEngine.Random.Range(.12f, .25f),
          i < 4 ? new Color(0f, 0f, 0f, .9f) : new Color(1f, .5f, .3f, 1f), .22f, i < 4, 10f);
      if (onGround) {
        for (int i = 0; i < 36; i++) {
          float a = i / 36f * Mathf.PI * 2f + UnityEngine.Random.Range(-.08f, .08f);
          var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
          SteamPuff(fr + d * 2f + Vector3.up * 1.2f, d * UnityEngine.Random.Range(38f, 56f) + Vector3.up * UnityEngine.Random.Range(1f, 4f),
            UnityEngine.Random.Range(3.5f, 5.5f), UnityEngine.Random.Range(.55f, .75f),
            i % 4 == 0 ? new Color(1f, .6f, .45f, .55f) : new Color(.75f, .07f, .05f, .6f));
        }
        for (int i = 0; i < 28; i++) {
          float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
          var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
          DustPuff(fr + d * UnityEngine.Random.Range(3f, 8f) + Vector3.up * .5f, d * UnityEngine.Random.Range(22f, 38f) + Vector3.up * UnityEngine.Random.Range(1f, 3f),
            UnityEngine.Random.Range(4f, 6.5f), UnityEngine.Random.Range(1.2f, 1.7f));
        }
      } else {
        for (int i = 0; i < 30; i++) {
          var d = UnityEngine.Random.onUnitSphere;
          SteamPuff(p + d * 1.5f, d * UnityEngine.Random.Range(18f, 30f), UnityEngine.Random.Range(3.5f, 5.5f), UnityEngine.Random.Range(.8f, 1.1f),
            i % 4 == 0 ? new Color(1f, .6f, .45f, .55f) : new Color(.75f, .07f, .05f, .6f));
        }
      }
      for (int i = 0; i < 8; i++) {
        var q = UnityEngine.Random.insideUnitCircle * 5f;
        SteamPuff(fr + new Vector3(q.x, 1f, q.y), Vector3.up * UnityEngine.Random.Range(8f, 14f) + new Vector3(q.x, 0f, q.y),
          UnityEngine.Random.Range(4f, 6f), UnityEngine.Random.Range(1.4f, 2f), new Color(.14f, .1f, .09f, .55f));
      }
      InkBurst(p, Fx.Cam() ? -Fx.Cam().transform.forward : Vector3.up, 16, 2.5f, 7f, .35f, .35f);
      if (onGround) Crack(fr, Vector3.up, 8f);
      if (onGround) {
        for (int i = 0; i < 12; i++) {
          var xy = UnityEngine.Random.insideUnitCircle.normalized;
          DustPuff(fr + new Vector3(xy.x, .3f, xy.y) * r * .3f, new Vector3(xy.x, .25f, xy.y) * UnityEngine.Random.Range(16f, 28f),
            UnityEngine.Random.Range(4f, 6.5f), 1.3f);
        }
      }
      ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 5f, frequency = 12f }, 1f, 160f, true);
    }

    /// <summary>大范围冲击（网格版）：冲击半球 + 撕裂环 + 螺旋气流 + 墨线 + 地裂 + 蒸汽尘土 + 碎石 + 震屏。</summary>
    public static void HirudoraBlastMesh(Vector3 p, Vector3 dir, float r) {
      // The ground probe reaches 14 units and sets the anchor for the domes, ground rings,
      // helices, crack and dust.
      var fr = Combat.Ground(p + Vector3.up * 2f, 14f);
      var W = new Color(.95f, .98f, 1f, .95f);
      ShockDome(fr, r * 1.2f, new Color(.9f, .96f, 1f, .75f), .8f, true, new Color(.78f, .84f, .9f, .22f));
      ShockDome(fr, r * .65f, new Color(1f, 1f, 1f, .6f), .45f, false);
      TornRing(fr + Vector3.up * .25f, Vector3.up, 1f, r * 1.5f, W, .7f, false, .58f);
      TornRing(fr + Vector3.up * .2f, Vector3.up, .8f, r * 1.25f, new Color(.7f, .66f, .6f, .8f), 1.3f, true, .4f);
      TornRing(p, dir, 1f, r, new Color(1f, 1f, 1f, .85f), .45f, false, .7f);
      for (int i = 0; i < 4; i++) {
        // Four helices at about 90° steps around the vertical, each tilted 70° about its local X.
        // They rise from 1 to 3 units above the ground, roll 90° and grow to half the radius.
        var rot = Quaternion.LookRotation(Quaternion.Euler(0f, i * 90f + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward) * Quaternion.Euler(-70f, 0f, 0f);
        TweenShape.Play(HelixMesh(1.5f, .6f, .35f), MCloud, fr + Vector3.up, fr + Vector3.up * 3f, rot, rot * Quaternion.Euler(0f, 0f, 90f),
          Vector3.one * 2f, new Vector3(r * .5f, r * .5f, r * .6f), W, .8f, .05f, .4f, 2f, false, false)
          ?.UV(new Vector2(2f, 1f), new Vector2(-1.5f, 0f));
      }
      InkBurst(p, Fx.Cam() ? -Fx.Cam().transform.forward : Vector3.up, 14, 2f, 6f, .3f, .32f);
      // The crack is requested at min(14, 0.55r); Crack then multiplies it by CrackGrow and caps
      // it at CrackMaxSize.
      Crack(fr, Vector3.up, Mathf.Min(14f, r * .55f));
      for (int i = 0; i < 30; i++) {
        var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .5f;
        SteamPuff(fr + d * 2f + Vector3.up, d * UnityEngine.Random.Range(12f, 28f), UnityEngine.Random.Range(3.5f, 5.5f),
          UnityEngine.Random.Range(.9f, 1.3f), new Color(.95f, .97f, 1f, .5f));
      }
      for (int i = 0; i < 18; i++) {
        var xy = UnityEngine.Random.insideUnitCircle.normalized;
        DustPuff(fr + new Vector3(xy.x, .3f, xy.y) * r * .35f, new Vector3(xy.x, .25f, xy.y) * UnityEngine.Random.Range(14f, 24f),
          UnityEngine.Random.Range(3.5f, 5.5f), 1.2f);
      }
      Fx.Debris(fr, 2.5f, 16, 16f, 1.4f);
      ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 4.5f, frequency = 13f }, .8f, 150f, true);
    }

    // ---- 体积网格材质（顶点色、双面可选） ----
    static Material VC(Material m, int queue) {
      // Sets the render queue and turns on vertex colour and vertex alpha, through keywords and
      // through the float toggles when the shader has them.
      m.renderQueue = queue;
      m.EnableKeyword("VERTEXCOLOR");
      m.EnableKeyword("VERTEXALPHA");
      if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f);
      if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", 1f);
      // 0 turns culling off. Cull() then sets 2 (back faces) on the materials meant to be
      // one-sided; VolGap and the dragon body stay two-sided.
      m.SetInt("_Cull", 0);
      return m;
    }
    static Material Cull(Material m, int mode) {
      m.SetInt("_Cull", mode);
      return m;
    }
    /// <summary>
    /// Queue order: VolDragonBody 3001, VolDragonRim 3006, VolBody 3011, VolShade 3012, VolStripe
    /// 3013, VolRim 3014 and VolGap 3015. Rims, stripes and gaps therefore draw after the bodies
    /// they overlay.
    /// </summary>
    public static Material VolRim { get { return volRim ? volRim : (volRim = Cull(VC(Fx.Additive(Texture2D.whiteTexture), 3014), 2)); } }
    public static Material VolBody { get { return volBody ? volBody : (volBody = Cull(VC(Fx.AlphaTex(Texture2D.whiteTexture), 3011), 2)); } }
    public static Material VolGap { get { return volGap ? volGap : (volGap = VC(Fx.AlphaTex(Fx.Soft == null ? null : Texture2D.whiteTexture), 3015)); } }
    public static Material VolShade { get { return volShade ? volShade : (volShade = Cull(VC(Fx.AlphaTex(Texture2D.whiteTexture), 3012), 2)); } }
    public static Material VolDragonBody { get { return volDragonBody ? volDragonBody : (volDragonBody = VC(Fx.AlphaTex(StormTex("5guveff1_ryu01_00_0.png")), 3001)); } }
    public static Material VolDragonRim { get { return volDragonRim ? volDragonRim : (volDragonRim = Cull(VC(Fx.Additive(StormTex("5guveff1_ryu01_00_0.png")), 3006), 2)); } }
    public static Material VolStripe { get { return volStripe ? volStripe : (volStripe = Cull(VC(Fx.AlphaTex(StripeTex), 3013), 2)); } }

    public static void TigerPoint(Vector3 p) {
      // Two additive flashes shrink from 7 and 12 down to 1.2 and 2. Each lasts TigerFx.PointBeat
      // plus a margin of a few hundredths of a second.
      QuadAnim.Play(SoftAdd, p, p, Vector3.one * 7f, Vector3.one * 1.2f, Quaternion.identity, true, new Color(1f, 1f, 1f, 1f), TigerFx.PointBeat + .04f);
      QuadAnim.Play(SoftAdd, p, p, Vector3.one * 12f, Vector3.one * 2f, Quaternion.identity, true, new Color(.7f, .9f, 1f, .7f), TigerFx.PointBeat + .02f);
    }

    /// <summary>条纹纹理：若干条弯曲、中间粗两头细的横纹。</summary>
    public static Texture2D StripeTex {
      get {
        if (stripeTex) return stripeTex;
        var px = new Color[256 * 512];
        var r = new System.Random(23);
        var stripes = new List<Vector4>();
        // Stripe centres step by 0.06-0.095 from v=0.3 up to below 0.86, so there are about six to
        // nine. Each Vector4 holds the centre v, the half-thickness, the half-length in u and a
        // phase.
        for (float y = .3f; y < .86f; y += .06f + (float)r.NextDouble() * .035f)
          stripes.Add(new Vector4(y, .03f + (float)r.NextDouble() * .015f, .2f + (float)r.NextDouble() * .2f, (float)r.NextDouble() * 6f));
        for (int y = 0; y < 512; y++) for (int x = 0; x < 256; x++) {
          float u = x / 255f, v = y / 511f;
          float du = Mathf.Abs(u - .5f);
          float a = 0f;
          foreach (var s in stripes) {
            // A stripe ends where |u-0.5| exceeds its half-length. Its thickness tapers to 25% at
            // the ends and wobbles by ±35%, and its centre line bends with a sine and slants by
            // du*0.06.
            if (du > s.z) continue;
            float k = 1f - du / s.z;
            float w = s.y * (.25f + .75f * k) * (1f + .35f * Mathf.Sin(u * 40f + s.w));
            float c = s.x + Mathf.Sin(u * 18f + s.w) * .008f + du * .06f;
            // Overlapping stripes keep the maximum. k*3 fades the last third of each stripe's
            // length to zero.
            a = Mathf.Max(a, Mathf.Clamp01(1f - Mathf.Abs(v - c) / Mathf.Max(.0001f, w)) * Mathf.Clamp01(k * 3f));
          }
          px[y * 256 + x] = new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(a * 1.6f)));
        }
        stripeTex = new Texture2D(256, 512, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
        stripeTex.SetPixels(px); stripeTex.Apply(true);
        return stripeTex;
      }
    }

    public static void PrewarmVolumes() {
      // Touches the volume materials and loads the tiger and dragon meshes, then warms the sheath
      // materials.
      _ = new object[] { VolStripe, VolShade, VolRim, VolBody, VolGap, VolDragonBody, VolDragonRim, VolMesh.Load("tiger3d.json"), VolMesh.Load("tiger3d_gaps.json"), VolMesh.Load("dragon_body.json") };
      PrewarmSheaths();
    }

    public static MeshRenderer VolPart(Transform parent, Mesh mesh, Material mat, string name) {
      // Creates a child with the given mesh and a shared material, with shadows off. Because the
      // material is shared, changing it affects every part that uses it.
      var go = new GameObject(name);
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      var mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterial = mat;
      mr.shadowCastingMode = ShadowCastingMode.Off;
      mr.receiveShadows = false;
      return mr;
    }

    /// <summary>
    /// Smoothstep with the span floored at 1e-5, so equal edges never divide by zero.
    /// </summary>
    public static float SS(float e0, float e1, float x) {
      float t = Mathf.Clamp01((x - e0) / Mathf.Max(1e-5f, e1 - e0)); return t * t * (3f - 2f * t);
    }
    /// <summary>
    /// Smoothstep from near to far with the span floored at 0.1. For example, near 2, far 6 and d=4
    /// give t=0.5, which smoothsteps to 0.5.
    /// </summary>
    public static float NearK(float d, float near, float far) {
      float t = Mathf.Clamp01((d - near) / Mathf.Max(.1f, far - near)); return t * t * (3f - 2f * t);
    }

    /// <summary>瞬移闪烁：身体位置一簇竖直速度线，多数为墨色，每四条一条形态色。</summary>
    public static void FlickerUp(Vector3 core, GuyForm f, bool arrival) {
      var cam = Fx.Cam();
      // The streaks sit in a slab facing the camera, using the camera's right vector flattened to
      // horizontal. Heights run from -1.05 to 0.85 around the core. The half-width is 0.48 at
      // h=-0.1 and narrows to 0.28 once |h+0.1| reaches 1.
      var right = cam ? cam.transform.right : Vector3.right;
      right.y = 0f;
      right = right.sqrMagnitude > .01f ? right.normalized : Vector3.right;
      for (int i = 0; i < FlickerStreaks; i++) {
        float h = UnityEngine.Random.Range(-1.05f, .85f);
        float half = Mathf.Lerp(.28f, .48f, Mathf.Clamp01(1f - Mathf.Abs(h + .1f)));
        var at = core + right * UnityEngine.Random.Range(-half, half) + Vector3.up * h + UnityEngine.Random.insideUnitSphere * .05f;
        float len = UnityEngine.Random.Range(.8f, 2.4f);
        // Every fourth streak (i%4 == 3) is coloured, so the default of 22 gives 5 coloured
        // streaks and 17 ink ones.
        bool ink = i % 4 != 3;
        var c = ink ? new Color(0f, 0f, 0f, .95f)
          : f == GuyForm.Eighth ? new Color(1f, .45f, .3f, .9f)
          : f == GuyForm.Seventh ? new Color(.75f, .92f, 1f, .9f)
          : new Color(1f, 1f, 1f, .85f);
        // Arrival streaks live shorter and travel less than departure streaks.
        float life = arrival ? UnityEngine.Random.Range(.1f, .16f) : UnityEngine.Random.Range(.14f, .22f);
        float travel = arrival ? UnityEngine.Random.Range(.3f, .8f) : UnityEngine.Random.Range(1f, 2.2f);
        Stroke(at, Vector3.up, len, UnityEngine.Random.Range(FlickerW0, FlickerW1), c, life, ink, travel);
      }
    }

    /// <summary>单道玻璃光束 + 两道墨线。</summary>
    public static void SekizoOne(Vector3 o, Vector3 dir, float len, float width) {
      dir.Normalize();
      // The beam starts 1.2 ahead of o. Its up vector is world up projected off dir, falling back
      // to forward when dir is vertical. The width is scaled by SekizoBig (0.8 by default).
      o += dir * 1.2f;
      var up = Vector3.ProjectOnPlane(Vector3.up, dir);
      var rot = Quaternion.LookRotation(dir, up.sqrMagnitude > .01f ? up : Vector3.forward);
      float w = width * SekizoBig;
      var s = TweenShape.Play(RayMesh(), MGlass, o, o + dir * .5f, rot, rot,
        new Vector3(w * .45f, w * .45f, len * .15f), new Vector3(w, w, len), new Color(1f, .97f, .95f, .85f),
        .48f, .02f, .4f, 6f, false, false);
      if (s) s.UV(new Vector2(1f, 2f), new Vector2(0f, -6f));
      var side = Vector3.Cross(dir, Vector3.up);
      if (side.sqrMagnitude < .01f) side = Vector3.Cross(dir, Vector3.right);
      side.Normalize();
      var up2 = Vector3.Cross(dir, side);
      for (int i = 0; i < 2; i++) {
        var off = (side * UnityEngine.Random.Range(-1f, 1f) + up2 * UnityEngine.Random.Range(-1f, 1f)) * w * .6f;
        Stroke(o + off, dir, UnityEngine.Random.Range(4f, 7f), .09f, new Color(0f, 0f, 0f, .8f), .2f, true, len * .5f);
      }
    }

    /// <summary>压力波爆发：高阶时原地四散蒸汽并地裂，否则沿方向喷射蒸汽、火团、速度线并扬起沿路尘土。</summary>
    public static void PressureBlast(Vector3 origin, Vector3 end, float scale, float key) {
      var c = FormColor(key);
      var delta = end - origin;
      float len = Mathf.Max(.5f, delta.magnitude);
      var d = delta / len;
      // There are three cases by key. Keys of 16.5 and above give the stationary grounded burst.
      // Keys from 7.5 up to 16.5 go along the path with fire puffs, and lower keys go along the
      // path without them. The tint blends the form colour 45% toward white.
      bool grounded = key >= 16.5f;
      bool fiery = key >= 7.5f && key < 16.5f;
      var tint = new Color(Mathf.Lerp(c.r, 1f, .45f), Mathf.Lerp(c.g, 1f, .45f), Mathf.Lerp(c.b, 1f, .45f), .7f);
      if (grounded) {
        var at = origin;
        if (BlastBubble && Distort)
          TweenShape.Play(DomeMesh(), Distort, at, at, Quaternion.identity, Quaternion.identity, Vector3.one * .8f * scale,
            new Vector3(5.5f, 2.2f, 5.5f) * scale, Color.white, .26f, .05f, .4f, 2.2f, false, true);
        for (int i = 0; i < 18; i++) {
          float a = i / 18f * Mathf.PI * 2f + UnityEngine.Random.Range(-.15f, .15f);
          var dd = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
          EmitC(Steam, at + dd * .5f + Vector3.up * .35f, dd * UnityEngine.Random.Range(14f, 22f) * scale + Vector3.up * UnityEngine.Random.Range(.5f, 2f),
            UnityEngine.Random.Range(1.1f, 1.8f) * scale, UnityEngine.Random.Range(.28f, .42f), tint);
        }
        for (int i = 0; i < 12; i++) {
          var xy = UnityEngine.Random.insideUnitCircle.normalized;
          DustPuff(at + new Vector3(xy.x, .2f, xy.y) * .8f, new Vector3(xy.x, .35f, xy.y) * UnityEngine.Random.Range(7f, 12f),
            UnityEngine.Random.Range(1.4f, 2.3f), .8f);
        }
        Crack(at, Vector3.up, 3.2f * scale);
        ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = .9f * scale, frequency = 24f }, .22f, 25f, true);
        return;
      }
      if (BlastBubble && Distort) {
        var q = Quaternion.FromToRotation(Vector3.up, d);
        TweenShape.Play(DomeMesh(), Distort, origin + d * .6f, origin + d * 2.2f, q, q, Vector3.one * .7f * scale,
          new Vector3(3.2f, 4.2f, 3.2f) * scale, Color.white, .24f, .05f, .4f, 2.2f, false, true);
      }
      var side = Vector3.Cross(Vector3.up, d);
      if (side.sqrMagnitude < .01f) side = Vector3.right;
      side.Normalize();
      var up = Vector3.Cross(d, side);
      for (int i = 0; i < 20; i++) {
        // The steam fans out in a cone around d. off adds up to 0.45 sideways before
        // renormalising, and the speed is 16 to 32 times scale.
        var off = (side * UnityEngine.Random.Range(-1f, 1f) + up * UnityEngine.Random.Range(-.7f, .7f)) * UnityEngine.Random.Range(.15f, .45f);
        var vel = (d + off).normalized * UnityEngine.Random.Range(16f, 32f) * scale;
        EmitC(Steam, origin + d * UnityEngine.Random.Range(.3f, 1.2f), vel, UnityEngine.Random.Range(1f, 2f) * scale,
          UnityEngine.Random.Range(.22f, .36f), i % 3 == 0 ? new Color(1f, 1f, 1f, .7f) : tint);
      }
      if (fiery) {
        for (int i = 0; i < 6; i++) {
          var at = origin + d * UnityEngine.Random.Range(1f, len * .55f) + UnityEngine.Random.insideUnitSphere * .6f;
          float s = UnityEngine.Random.Range(1.2f, 2.2f) * scale;
          QuadAnim.Play(FireOrangeAdd, at, at + d * UnityEngine.Random.Range(2f, 5f), Vector3.one * s, Vector3.one * s * .3f,
            Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)), true, new Color(1f, .6f, .35f, .9f), UnityEngine.Random.Range(.14f, .22f), 4, 8);
        }
      }
      for (int i = 0; i < 7; i++) {
        var off = (side * UnityEngine.Random.Range(-1f, 1f) + up * UnityEngine.Random.Range(-.8f, .8f)) * 1.4f * scale;
        Stroke(origin + off, d, UnityEngine.Random.Range(3f, 6f) * scale, UnityEngine.Random.Range(.04f, .08f) * scale,
          i < 2 ? new Color(0f, 0f, 0f, .85f) : new Color(tint.r, tint.g, tint.b, .95f), .2f, i < 2, len * .7f);
      }
      // Dust is added only when ground lies within 3.5 units vertically of origin. Twelve puffs
      // appear at random points up to 80% along the path, each thrown to one side and forward.
      if (Mathf.Abs(Combat.Ground(origin + Vector3.up * 1.5f, 6f).y - origin.y) < 3.5f) {
        for (int i = 0; i < 12; i++) {
          float t = UnityEngine.Random.Range(0f, .8f);
          var fr = Combat.Ground(origin + d * len * t + Vector3.up * 2f, 7f);
          var lateral = side * (UnityEngine.Random.value < .5f ? -1f : 1f);
          DustPuff(fr + Vector3.up * .2f, lateral * UnityEngine.Random.Range(4f, 9f) + d * UnityEngine.Random.Range(4f, 10f) + Vector3.up * 2f,
            UnityEngine.Random.Range(1.2f, 2.2f), .7f);
        }
      }
      ShakeEmitter.CreateSimpleShakeEmitter(origin, new Wave { amplitude = .8f * scale, frequency = 24f }, .2f, 25f, true);
    }

    /// <summary>暗夜落空：沿方向拖出的红色蒸汽 + 火星。</summary>
    public static void NightMissWake(Vector3 p, Vector3 dir) {
      for (int i = 0; i < 16; i++) {
        // Puffs are spread up to 6 units behind p against dir and pushed along dir. Every third
        // one is pale orange and the rest dark red.
        var o = UnityEngine.Random.insideUnitSphere * 1.5f;
        SteamPuff(p + o - dir * UnityEngine.Random.Range(0f, 6f), dir * UnityEngine.Random.Range(6f, 14f) + o * 2f + Vector3.up * UnityEngine.Random.Range(.5f, 2f),
          UnityEngine.Random.Range(1.8f, 3.2f), UnityEngine.Random.Range(.5f, .8f),
          i % 3 == 0 ? new Color(1f, .55f, .4f, .4f) : new Color(.7f, .06f, .05f, .45f));
      }
      Sparks(p, dir, 14, 10f, new Color(1f, .5f, .25f));
    }

    /// <summary>密集火焰扇面：大量加亮火团 + 根部亮光 + 两笔速度线 + 火星，偶尔一团烟。</summary>
    public static void FanFlames(CharacterBody b, Vector3 o, Vector3 aim, float range, float halfAngle, float k) {
      Vector3 up = Vector3.ProjectOnPlane(Vector3.up, aim).normalized;
      if (up.sqrMagnitude < .01f) up = Vector3.forward;
      Vector3 side = Vector3.Cross(aim, up);
      // n grows with k: k=0 gives 14 puffs and k=1 gives 24. Odd-numbered puffs add a second
      // FireOrange layer.
      int n = 14 + Mathf.RoundToInt(k * 10f);
      for (int i = 0; i < n; i++) {
        float yaw = UnityEngine.Random.Range(-halfAngle, halfAngle) * (.4f + .6f * k),
              pitch = UnityEngine.Random.Range(-halfAngle, halfAngle) * .45f;
        var dir = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, side) * aim;
        float dist = range * UnityEngine.Random.Range(.08f, .7f);
        // Size scales from 1.3 to 2.5 with k and from 55% to 100% with distance, then by
        // FlameSize. At k=1 and 70% of range that is 2.5*0.865 ≈ 2.16.
        float size = Mathf.Lerp(1.3f, 2.5f, k) * (.55f + .45f * dist / range) * FlameSize;
        var at = o + dir * UnityEngine.Random.Range(1f, 2.2f) + dir * dist * .35f;
        QuadAnim.Play(FireOrangeAdd, at, at + dir * dist * .65f + Vector3.up * UnityEngine.Random.Range(.2f, 1f),
          Vector3.one * size * 1.25f, Vector3.one * size * .2f, Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f)), true,
          i % 3 == 0 ? new Color(1f, .78f, .45f, .95f) : new Color(1f, .42f, .14f, .9f), UnityEngine.Random.Range(.14f, .24f), 4, 8);
        if (i % 2 == 1)
          QuadAnim.Play(FireOrange, at, at + dir * dist * .5f + Vector3.up * .8f, Vector3.one * size * .8f, Vector3.one * size * .3f,
            Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f)), true, new Color(1f, .85f, .75f, .85f), UnityEngine.Random.Range(.14f, .2f), 4, 8);
      }
      for (int i = 0; i < 2; i++) {
        var at = o + aim * UnityEngine.Random.Range(1.1f, 1.6f) + side * UnityEngine.Random.Range(-.4f, .4f);
        QuadAnim.Play(SoftAdd, at, at + aim * 1.5f, Vector3.one * (1.3f + k), Vector3.one * .3f, Quaternion.identity, true,
          new Color(1f, .88f, .65f, .9f), .1f);
      }
      for (int i = 0; i < 2; i++) {
        var dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-14f, 14f), up)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(-8f, 8f), side) * aim;
        Stroke(o + dir * 1.2f, dir, UnityEngine.Random.Range(3f, 4.5f), .07f, new Color(1f, .95f, .85f, .95f), .12f, false, 3f);
      }
      Sparks(o + aim * 2f, aim, 5 + Mathf.RoundToInt(k * 7f), 20f, new Color(1f, .6f, .25f));
      // Smoke appears only for k > 0.4, and then on about half the calls.
      if (k > .4f && UnityEngine.Random.value < .5f)
        SteamPuff(o + aim * range * UnityEngine.Random.Range(.3f, .6f) + UnityEngine.Random.insideUnitSphere * 1.5f,
          aim * 4f + Vector3.up * 2f, UnityEngine.Random.Range(1.6f, 2.4f), .55f, new Color(.25f, .2f, .18f, .35f));
    }

    /// <summary>可平铺的水汽纹理：两组随机正弦叠加后阈值化。</summary>
    public static Texture2D VaporTex {
      get {
        if (vapTex) return vapTex;
        var px = new Color[256 * 256];
        var r = new System.Random(91);
        var fine = new Vector4[14];
        var coarse = new Vector4[6];
        // The fine layer has 14 waves with integer frequencies from 3 to 21 along u and from -1 to
        // 1 along v, weighted 1/(1+0.12i). The coarse layer has 6 equal waves with frequencies 1-5
        // and 2-5.
        for (int i = 0; i < 14; i++)
          fine[i] = new Vector4(r.Next(3, 22), r.Next(-1, 2), (float)r.NextDouble() * 6.283f, 1f / (1f + i * .12f));
        for (int i = 0; i < 6; i++)
          coarse[i] = new Vector4(r.Next(1, 6), r.Next(2, 6), (float)r.NextDouble() * 6.283f, 1f);
        float fineSum = 0f, coarseSum = 0f;
        foreach (var w in fine) fineSum += w.w;
        foreach (var w in coarse) coarseSum += w.w;
        for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
          // Dividing by 256 rather than 255 places u=1 where u=0 would be. Together with the
          // integer frequencies, every sine completes whole cycles, so the texture tiles
          // seamlessly under Repeat.
          float u = x / 256f, v = y / 256f;
          float a = 0f, b = 0f;
          foreach (var w in fine) a += w.w * (.5f + .5f * Mathf.Sin(6.2832f * (w.x * u + w.y * v) + w.z));
          a /= fineSum;
          foreach (var w in coarse) b += w.w * (.5f + .5f * Mathf.Sin(6.2832f * (w.x * u + w.y * v) + w.z));
          b /= coarseSum;
          // The two layers are blended and smoothstepped between 0.38 and 0.78. Alpha never drops
          // below 0.08, so thin areas still show faintly.
          float s = SS(.38f, .78f, a * .7f + b * .5f);
          px[y * 256 + x] = new Color(1, 1, 1, .08f + .92f * Mathf.Pow(s, 1.3f));
        }
        vapTex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        vapTex.SetPixels(px); vapTex.Apply(true);
        return vapTex;
      }
    }
    public static Material MVapA => ShapeMat("vapA", VaporTex, false, 3000, 0f, false);
    public static Material MVapAdd => ShapeMat("vapAdd", VaporTex, true, 3005, 0f, false);
    public static Material MVapAHi => ShapeMat("vapAHi", VaporTex, false, 3009, 0f, false);
    public static Material MAirDarkBold {
      get {
        // FxLook.ER_Boost is reapplied on every access, so a change to it shows the next time the
        // material is fetched. The material is cached and shared, so the boost reaches every user
        // at once.
        var m = ShapeMat("airdarkbold", AirTex, false, 3003, 0f, false);
        m.SetFloat("_AlphaBoost", FxLook.ER_Boost);
        return m;
      }
    }
    public static Material MAirBold {
      get {
        var m = ShapeMat("airbold", AirTex, true, 3004, 0f, false);
        m.SetFloat("_AlphaBoost", FxLook.ER_Boost);
        return m;
      }
    }
    public static void PrewarmSheaths() {
      // Warms the vapour and bold air materials.
      _ = new object[] { MVapA, MVapAdd, MVapAHi, MAirDarkBold, MAirBold };
    }

    /// <summary>残影：把角色当前的 SkinnedMesh 烘焙成静态网格，按寿命淡出；挡在镜头与角色之间时变淡。</summary>
    public sealed class Ghost : MonoBehaviour {
      /// <summary>
      /// born and life drive the fade. owner and centre, both fixed when the ghost is taken, feed
      /// LensFade. meshes and parts grow together, one entry per baked renderer, and are reused on
      /// later takes.
      /// </summary>
      float born, life;
      Color c;
      MaterialPropertyBlock mpb;
      CharacterBody owner;
      Vector3 centre;
      readonly List<Mesh> meshes = new List<Mesh>();
      readonly List<GameObject> parts = new List<GameObject>();
      static readonly Dictionary<Texture, Material> ghostMats = new Dictionary<Texture, Material>();

      /// <summary>
      /// A ghost is busy while it is active and younger than its life. After Update deactivates it,
      /// or once its life has passed, Afterimage may reuse it.
      /// </summary>
      public bool Busy => gameObject.activeSelf && Time.time - born < life;

      /// <summary>
      /// Projects the ghost's centre onto the segment from the eye to the owner. Outside the
      /// segment (t ≤ 0 or t ≥ 1) the result is 1. Inside it, an offset of 0.9 or less gives 0.08,
      /// rising to full at 2.1; an offset of 1.5 gives lerp(0.08, 1, 0.5) = 0.54.
      /// </summary>
      float LensFade() {
        var cam = Fx.Cam();
        if (!cam || !owner) return 1f;
        var eye = cam.transform.position;
        var toOwner = owner.corePosition - eye;
        float dist = toOwner.magnitude;
        if (dist < .01f) return 1f;
        float t = Vector3.Dot(centre - eye, toOwner) / (dist * dist);
        if (t <= 0f || t >= 1f) return 1f;
        float off = (eye + toOwner * t - centre).magnitude;
        return Mathf.Lerp(.08f, 1f, Mathf.Clamp01((off - .9f) / 1.2f));
      }

      static Material GhostMat(Texture t) {
        // Caches one material per texture, with a missing texture mapped to the white texture, so
        // parts that share a texture share a material.
        var tex = t ? t : Texture2D.whiteTexture;
        if (ghostMats.TryGetValue(tex, out var m) && m) return m;
        m = Fx.Transparent(false);
        m.mainTexture = tex;
        return ghostMats[tex] = m;
      }

      public void Take(CharVisual v, Color col, float l, GuyForm f) {
        // Reactivates the ghost and restarts its clock. The tint is white blended 45% toward the
        // form colour, and the centre is fixed at take time rather than following the body.
        if (mpb == null) mpb = new MaterialPropertyBlock();
        gameObject.SetActive(true);
        born = Time.time;
        life = l;
        c = Color.Lerp(Color.white, col, .45f);
        int n = 0;
        owner = v.body;
        centre = v.body ? v.body.corePosition : v.transform.position;
        foreach (var smr in v.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(false)) {
          // Skips disabled renderers, renderers without a mesh, and those whose names end in
          // _outline or contain teeth or tongue.
          if (!smr.enabled || !smr.sharedMesh || smr.name.EndsWith("_outline") || smr.name.Contains("teeth") || smr.name.Contains("tongue")) continue;
          // A new child with a filter, a renderer and a Mesh is added only when this take needs
          // more parts than any earlier one.
          if (n >= parts.Count) {
            var go = new GameObject("part");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            parts.Add(go);
            meshes.Add(new Mesh());
          }
          var part = parts[n];
          var mesh = meshes[n];
          // BakeMesh writes the current skinned pose into this ghost's own mesh, which is then
          // placed where the source renderer stands.
          smr.BakeMesh(mesh);
          part.GetComponent<MeshFilter>().sharedMesh = mesh;
          part.GetComponent<MeshRenderer>().sharedMaterial = GhostMat(smr.sharedMaterial ? smr.sharedMaterial.mainTexture : null);
          part.transform.SetPositionAndRotation(smr.transform.position, smr.transform.rotation);
          part.SetActive(true);
          n++;
        }
        // Parts left over from a previous take with more renderers are hidden.
        for (; n < parts.Count; n++) parts[n].SetActive(false);
        // Applies the tint at once, so the ghost does not appear untinted for a frame before its
        // first Update.
        Update();
      }

      void Update() {
        // Alpha falls linearly from 1 to 0 over the life; the life is floored at 0.01. At zero the
        // ghost deactivates itself, which frees it for reuse.
        float a = Mathf.Clamp01(1f - (Time.time - born) / Mathf.Max(.01f, life));
        if (a <= 0f) { gameObject.SetActive(false); return; }
        // The tint alpha peaks at 0.42 and is multiplied by LensFade. One property block is shared
        // by every active part.
        mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, .42f * a * LensFade()));
        foreach (var part in parts)
          if (part.activeSelf) part.GetComponent<MeshRenderer>().SetPropertyBlock(mpb);
      }
    }
  }
}
