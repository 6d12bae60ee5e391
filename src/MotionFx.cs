/*
 * Spawns short-lived visual effects in world space and maps two style options onto effect
 * settings. Later runs one action after a delay by adding a component that fires once and removes
 * itself. SpeedLines reuses disabled emitters that track a character's hands and feet for a set
 * time, drawing strokes and flame quads behind the fastest limb. RockChunk reuses up to Max debris
 * objects with procedurally built rock meshes; they fly under gravity until they hit world
 * geometry, then sink and shrink away. EntryRibbon rebuilds a trail mesh every frame from timed
 * points fed by its owner. Styles binds the two options, migrates old values once, and writes a
 * block of static settings on other effect classes whenever an option changes.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MightGuyMod;

/// <summary>
/// Each Run adds its own component, so several delays on one host run independently of each other.
/// </summary>
public sealed class Later : MonoBehaviour
{
    private System.Action act;
    private float at;
    public static void Run(GameObject host, float seconds, System.Action a)
    {
        // A destroyed or missing host, or a delay of zero or less, runs the action at once inside
        // Run, so a throw from it reaches the caller instead of the catch below.
        if (!host || seconds <= 0f) { a(); return; }
        var l = host.AddComponent<Later>();
        // The deadline uses Time.time, which is scaled game time, so a time scale of zero holds
        // the action back.
        l.act = a; l.at = Time.time + seconds;
    }
    private void Update()
    {
        if (Time.time < at) return;
        // The action is taken and cleared before it runs, so this component fires it once; Destroy
        // takes effect after the current frame.
        var a = act; act = null;
        Destroy(this);
        try
        {
            a?.Invoke();
        }
        catch (Exception e)
        {
            // act runs later in its own stack, so a throw is logged here
            // rather than left to bubble out of Update
            Plugin.Log.LogWarning("MIGHTGUY_LATER " + e.Message);
        }
    }
}

/// <summary>
/// The high order value makes LateUpdate run after scripts with lower values, so the limb positions
/// read here include their changes for the frame.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class SpeedLines : MonoBehaviour
{
    /// <summary>
    /// Tuning shared by every emitter: Rate is strokes per second at full speed, and MinSpeed is
    /// the speed in metres per second that a limb must exceed before anything is drawn.
    /// </summary>
    public static float Rate = 34f, MinSpeed = 6f;
    public static float W0 = 0.018f, W1 = 0.034f;
    public static float Len0 = 0.045f, Len1 = 0.07f, LenMin = 0.45f, LenMax = 1.2f;
    public static float Life0 = 0.06f, Life1 = 0.09f;
    public static float InkFrac = 0.12f, Alpha = 0.55f, Spread = 0.15f;
    public static float FlameStep = 1.2f;

    /// <summary>
    /// An emitter counts as free whenever it is disabled; disabling returns it here for the next
    /// Attach.
    /// </summary>
    private static readonly List<SpeedLines> pool = new List<SpeedLines>();
    /// <summary>
    /// Slots 0 to 3 hold left foot, right foot, left hand and right hand; last keeps each one's
    /// position from the previous frame.
    /// </summary>
    private readonly Transform[] limbs = new Transform[4];
    private readonly Vector3[] last = new Vector3[4];

    /// <summary>
    /// Every call takes a free emitter, so two calls for one character drive two emitters at once
    /// until each deadline passes.
    /// </summary>
    public static void Attach(CharVisual cv, GuyForm f, float seconds)
    {
        if (!cv) return;
        // Emitters destroyed outside this class test as null and are dropped before the search.
        pool.RemoveAll(x => !x);
        SpeedLines s = null;
        foreach (var x in pool) if (!x.enabled) { s = x; break; }
        if (!s)
        {
            // not parented to the character, so the strokes stay put in the world
            var go = new GameObject("MightGuySpeedLines");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s = go.AddComponent<SpeedLines>();
            pool.Add(s);
        }
        // Clearing primed makes the next frame only sample positions, and clearing acc stops
        // strokes carried over from an earlier use.
        s.visual = cv; s.form = f; s.until = Time.time + seconds; s.primed = false; s.acc = 0f;
        // A bone that isn't found leaves its slot empty, and every loop below skips empty slots.
        s.limbs[0] = cv.Bone("l foot"); s.limbs[1] = cv.Bone("r foot");
        s.limbs[2] = cv.Bone("l hand"); s.limbs[3] = cv.Bone("r hand");
        s.enabled = true;
    }

    private float acc, flameAcc;
    private CharVisual visual;
    private GuyForm form;
    private float until;
    private bool primed;

    private void LateUpdate()
    {
        // Turning itself off once the character is gone or time is up also returns the emitter to
        // the pool.
        if (!visual || Time.time > until) { enabled = false; return; }
        // The floor of 1 ms keeps the velocity division finite on a frame with zero delta time.
        var dt = Mathf.Max(0.001f, Time.deltaTime);
        if (!primed)
        {
            // the first frame only records positions, so the next one has
            // two points to draw between
            for (var i = 0; i < 4; i++) if (limbs[i]) last[i] = limbs[i].position;
            primed = true;
            return;
        }

        // limb weighting: the fastest extremity wins, and its own velocity
        // becomes the stroke direction
        int best = -1;
        // Starting at MinSpeed means a limb has to beat 6 m/s; if none does, best stays -1 and the
        // frame draws nothing.
        var bestSpd = MinSpeed;
        var dir = Vector3.zero;
        for (var i = 0; i < 4; i++)
        {
            if (!limbs[i]) continue;
            var vel = (limbs[i].position - last[i]) / dt;
            // Hands are scored at 80%, so a hand at 10 m/s (score 8) loses to a foot at 9 m/s.
            var s = vel.magnitude * (i < 2 ? 1f : 0.8f);   // feet first, then hands
            if (s > bestSpd) { bestSpd = s; best = i; dir = vel; }
        }
        if (best >= 0)
        {
            var p = limbs[best].position;
            var d = dir.normalized;
            // The normal is perpendicular to both the motion and the view direction, so the random
            // spread falls across the stroke as seen on screen; with no camera it uses world up.
            var n = Vector3.Cross(d, Fx.Cam() ? Fx.Cam().transform.forward : Vector3.up);
            // Motion straight along the view direction gives a near-zero cross product, so world
            // up is used instead.
            if (n.sqrMagnitude <= 0.0001f) n = Vector3.up; else n = n.normalized;
            // Emission scales with speed up to 16 m/s: at 8 m/s and 60 fps, 0.0167 × 34 × 0.5 adds
            // about 0.28 per frame, giving one stroke roughly every 3.5 frames.
            acc += dt * Rate * Mathf.Clamp01(bestSpd / 16f);
            // A long frame can hold several whole units, and the loop spends each one on a stroke.
            while (acc >= 1f)
            {
                acc -= 1f;
                // Each stroke starts at a random point on this frame's path of the limb, pushed
                // sideways by up to Spread and along the motion by up to 0.1.
                var at = Vector3.Lerp(last[best], p, UnityEngine.Random.value)
                        + n * UnityEngine.Random.Range(-Spread, Spread)
                        + d * UnityEngine.Random.Range(-0.1f, 0.1f);
                // Length follows speed: at 12 m/s a factor of 0.05 gives 0.6, and the result
                // always stays between 0.45 and 1.2.
                var len = Mathf.Clamp(bestSpd * UnityEngine.Random.Range(Len0, Len1), LenMin, LenMax);
                // About 12% of strokes are black ink; the others take a tint that depends on the
                // form.
                var ink = UnityEngine.Random.value < InkFrac;
                var c = ink ? new Color(0f, 0f, 0f, Alpha)
                          : form == GuyForm.Eighth ? new Color(1f, 0.55f, 0.35f, Alpha)
                          : form == GuyForm.Seventh ? new Color(0.78f, 0.93f, 1f, Alpha)
                          : new Color(1f, 1f, 1f, Alpha);
                // The start point sits len behind the chosen point along the motion, so the stroke
                // ends where it was placed.
                GuyFx.Stroke(at - d * len, d, len, UnityEngine.Random.Range(W0, W1),
                    c, UnityEngine.Random.Range(Life0, Life1), ink, 0.25f);
            }

            // the gate forms' flame trail: a pooled quad every FlameStep metres
            // of travel behind the busiest foot/hand
            if (form != GuyForm.Rest)
            {
                // Distance is counted along whichever limb is fastest this frame, and it resets to
                // zero on each emit, so any overshoot past FlameStep is dropped.
                flameAcc += (p - last[best]).magnitude;
                if (flameAcc > FlameStep)
                {
                    flameAcc = 0f;
                    var size = UnityEngine.Random.Range(0.6f, 1f);
                    // The Eighth form leaves red fire; any other form except Rest leaves a
                    // blue-tinted smoke flame.
                    if (form == GuyForm.Eighth)
                        QuadAnim.Play(GuyFx.FireRed, p, p + Vector3.up * 0.4f,
                            new Vector3(size * 0.5f, size * 0.8f, 1f),
                            new Vector3(size * 0.7f, size * 1.2f, 1f),
                            Quaternion.identity, true, new Color(1f, 1f, 1f, 0.8f), 0.22f, 8, 8);
                    else
                        QuadAnim.Play(GuyFx.SmokeFlame, p, p + Vector3.up * 0.3f,
                            Vector3.one * size * 0.5f, Vector3.one * size,
                            Quaternion.identity, true, new Color(0.55f, 0.8f, 1f, 0.65f), 0.2f, 4, 4);
                }
            }
        }
        // Positions are stored on every active frame, even when no limb is fast enough, so the
        // next velocity always covers a single frame.
        for (var i = 0; i < 4; i++) if (limbs[i]) last[i] = limbs[i].position;
    }
}
/// <summary>
/// Debris pieces thrown from an impact point; up to Max objects are created, and after that the
/// oldest piece is taken even if it is still in flight.
/// </summary>
public sealed class RockChunk : MonoBehaviour
{
    public static int Max = 48;
    /// <summary>
    /// Distance in metres below which a chunk's renderer is switched off.
    /// </summary>
    public static float NearHide = 4.5f;

    public static bool On = false;

    private static readonly List<RockChunk> pool = new List<RockChunk>();
    /// <summary>
    /// Four rock meshes are built on the first Throw and shared by every chunk.
    /// </summary>
    private static Mesh[] meshes;
    private static Material mat;

    /// <summary>
    /// Builds an icosahedron from the twelve golden-ratio vertices, pushes each vertex to a random
    /// radius between 0.65 and 1.15, and squashes the result; the same seed always gives the same
    /// rock.
    /// </summary>
    private static Mesh MakeRock(int seed)
    {
        var r = new System.Random(seed);
        var o = new List<Vector3>();
        float p = (1f + Mathf.Sqrt(5f)) / 2f;
        foreach (var b in new[] {
            new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0), new Vector3(1, -p, 0),
            new Vector3(0, -1, p), new Vector3(0, 1, p), new Vector3(0, -1, -p), new Vector3(0, 1, -p),
            new Vector3(p, 0, -1), new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1) })
            o.Add(b.normalized * (0.65f + 0.5f * (float)r.NextDouble()));
        var tri = new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                          3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
        // squash vertically
        var w = new Vector3(1f, 0.55f + 0.3f * (float)r.NextDouble(), 0.8f + 0.3f * (float)r.NextDouble());
        var vs = new Vector3[tri.Length];
        var ix = new int[tri.Length];
        // All 60 corners of the 20 faces get their own vertex, so RecalculateNormals gives one
        // normal per face.
        for (var k = 0; k < tri.Length; k++) { vs[k] = Vector3.Scale(o[tri[k]], w); ix[k] = k; } // unshared: flat facets
        var msh = new Mesh(); msh.name = "MightGuyRock" + seed; msh.vertices = vs; msh.triangles = ix;
        msh.RecalculateNormals(); msh.RecalculateBounds();
        return msh;
    }

    public static void Throw(Vector3 at, Vector3 n, float size, int count)
    {
        // Seeds 31, 38, 45 and 52 give four different shapes.
        if (meshes == null) { meshes = new Mesh[4]; for (var s = 0; s < 4; s++) meshes[s] = MakeRock(31 + s * 7); }
        // Shader.Find returns null for a shader it doesn't find, so the ?? falls back to Standard.
        if (!mat) { mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                    mat.color = new Color(0.36f, 0.3f, 0.23f); }
        for (var k = 0; k < count; k++)
        {
            RockChunk c = null;
            pool.RemoveAll(x => !x);
            foreach (var x in pool) if (!x.gameObject.activeSelf) { c = x; break; }
            if (!c)
            {
                // With the pool full and nothing inactive, the chunk with the smallest born time
                // is reused, cutting its flight short.
                if (pool.Count >= Max) { var oldest = float.MaxValue; foreach (var x in pool) if (x.born < oldest) { oldest = x.born; c = x; } }
                else
                {
                    var go = new GameObject("MightGuyRockChunk");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent<MeshFilter>();
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = ShadowCastingMode.On;
                    c = go.AddComponent<RockChunk>(); pool.Add(c);
                }
            }
            // c can only still be null here when Max is zero or less and the pool is empty, which
            // ends the whole throw.
            if (!c) return;

            // The outward direction is random within the surface plane whose normal is n.
            var d = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n).normalized;
            var skirt = size * UnityEngine.Random.Range(0.12f, 0.42f);
            c.GetComponent<MeshFilter>().sharedMesh = meshes[UnityEngine.Random.Range(0, meshes.Length)];
            // Chunk size follows impact size: size 10 × 0.03 gives 0.3, and the result is always
            // clamped to 0.1 to 0.38.
            c.size = Mathf.Clamp(size * UnityEngine.Random.Range(0.022f, 0.045f), 0.1f, 0.38f);
            c.transform.SetPositionAndRotation(at + d * skirt + n * c.size * 0.3f, UnityEngine.Random.rotation);
            c.transform.localScale = Vector3.one * c.size;
            // The outward push is 2 to 6 m/s, and the lift along n is 5 to 10 m/s times size/7
            // clamped to 0.6 to 1.4, so size 7 gives an unscaled lift.
            c.vel = d * UnityEngine.Random.Range(2f, 6f) + n * UnityEngine.Random.Range(5f, 10f) * Mathf.Clamp(size / 7f, 0.6f, 1.4f);
            c.spin = UnityEngine.Random.insideUnitSphere * 540f;
            // A landed value of -1 marks the chunk as airborne for Update.
            c.born = Time.time; c.landed = -1f; c.life = UnityEngine.Random.Range(1.1f, 1.9f); c.down = false;
            c.gameObject.SetActive(true);
        }
    }

    private Vector3 vel, spin;
    private float born, landed = -1f, life, size;
    private bool down;

    private void Update()
    {
        var dt = Time.deltaTime;
        var age = Time.time - born;

        // hide chunks that come too close to the camera
        var cam = Fx.Cam();
        var mr = GetComponent<MeshRenderer>();
        // Comparing squared distances avoids a square root; a chunk within 4.5 m of the camera is
        // still simulated but not drawn.
        if (cam && mr) mr.enabled = (cam.transform.position - transform.position).sqrMagnitude > NearHide * NearHide;

        if (landed < 0f)
        {
            // Gravity is a fixed 28 m/s² instead of the physics setting.
            vel += Vector3.down * 28f * dt;
            // the chunk lands on first contact with world geometry
            var p0 = transform.position; var seg = vel * dt;
            // The ray covers this frame's step plus half the chunk, hits only the world layer and
            // ignores triggers; on a hit the chunk sits on the surface, lifted by 0.35 of its
            // size.
            if (Physics.Raycast(p0, seg.normalized, out var hit, seg.magnitude + size * 0.5f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point + hit.normal * size * 0.35f;
                landed = Time.time;
            }
            else
            {
                transform.position = p0 + seg;
                transform.rotation = Quaternion.Euler(spin * dt) * transform.rotation;
            }
            // A chunk that never lands is switched off after 4 s.
            if (age > 4f) gameObject.SetActive(false);
            return;
        }

        var resting = Time.time - landed;
        // After resting for life (1.1 to 1.9 s), the chunk sinks and shrinks to nothing over 0.6
        // s; 0.3 s past life gives k = 0.5 and half scale.
        if (resting > life)
        {
            var k = Mathf.Clamp01((resting - life) / 0.6f);
            transform.position += Vector3.down * size * dt * 1.2f;     // settling into the ground
            transform.localScale = Vector3.one * size * (1f - k);
            if (k >= 1f) gameObject.SetActive(false);
        }
    }
}

/// <summary>
/// A trail mesh rebuilt each frame from timed points: the owner calls Feed as the body moves and
/// End when done, and the object destroys itself after the points expire.
/// </summary>
public sealed class EntryRibbon : MonoBehaviour
{
    public static float Life = 0.34f;
    public static float WHead = 0.7f;
    public static float WMid = 1.5f;
    public static float WTail = 0.5f;

    public static float Tiles = 1.4f;
    public static float Scroll = 0.9f;
    public static float Alpha = 1f;
    public static float FeedStep = 0.015f;
    public static float BackOff = 0.35f;

    /// <summary>
    /// Points are appended, so index 0 is the oldest and the last index is the newest.
    /// </summary>
    private struct P { public Vector3 p; public float t; } // control points, newest last

    private readonly List<P> pts = new List<P>();
    /// <summary>
    /// These copies read the static defaults when the component is created, so later changes to the
    /// statics only affect ribbons made afterwards.
    /// </summary>
    [NonSerialized] public float life = Life, wHead = WHead, wMid = WMid, wTail = WTail, tiles = Tiles, scrollK = Scroll, alpha = Alpha;
    /// <summary>
    /// A shoulder above zero switches to five vertices across, flatten sets how far the band leans
    /// toward the horizontal, a positive nearOverride replaces the default near fade, and peakAt
    /// and headRamp are fractions of life.
    /// </summary>
    [NonSerialized] public float shoulder, flatten, nearOverride, nearSize = 1.2f, peakAt = 0.35f, headRamp = 0.12f;
    /// <summary>
    /// 0 faces the camera; 1 and 2 use the fixed sides chosen in LateUpdate.
    /// </summary>
    [NonSerialized] public int orient;
    private Mesh mesh;
    private MeshRenderer mr;
    private MaterialPropertyBlock mpb;
    private Color c;
    private bool ending;
    private float born;
    private readonly List<Vector3> vs = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();
    private readonly List<Color> cs = new List<Color>();
    private readonly List<int> tri = new List<int>();

    /// <summary>
    /// The ribbon owns its mesh and frees it in OnDestroy; the tint c is applied each frame through
    /// a property block rather than by changing the shared material.
    /// </summary>
    public static EntryRibbon Make(Material m, Color c)
    {
        var go = new GameObject("MightGuyEntryRibbon"); // world space, so no parent
        var r = go.AddComponent<EntryRibbon>();
        r.mesh = new Mesh(); r.mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = r.mesh;
        r.mr = go.AddComponent<MeshRenderer>();
        r.mr.sharedMaterial = m;
        r.mr.shadowCastingMode = ShadowCastingMode.Off;
        r.mr.receiveShadows = false;
        r.mpb = new MaterialPropertyBlock();
        r.c = c;
        r.born = Time.time;
        return r;
    }

    /// <param name="p">where the moving body is now</param>
    public void Feed(Vector3 p)
    {
        // After End, new positions are ignored so the trail only drains.
        if (ending) return;
        var now = Time.time;
        if (pts.Count > 0)
        {
            // don't flood the mesh with a point every frame while the
            // body is nearly still: move the newest point instead
            var d = p - pts[pts.Count - 1].p;
            if (d.sqrMagnitude < FeedStep * FeedStep)
            {
                // Replacing the newest point also refreshes its time, so a parked body keeps one
                // live point at its head.
                pts[pts.Count - 1] = new P { p = p, t = now };
                return;
            }
        }
        pts.Add(new P { p = p, t = now });
    }
    public void End() { ending = true; }
    private void OnDestroy() { if (mesh) Destroy(mesh); }

    private void LateUpdate()
    {
        var now = Time.time;
        // Points older than life are dropped, so with the default 0.34 the band spans about a
        // third of a second of travel.
        pts.RemoveAll(x => now - x.t > life);
        // Once ending, the object destroys itself as soon as fewer than two points remain, which
        // is at most life seconds after the last Feed.
        if (ending && pts.Count < 2) { Destroy(gameObject); return; }
        mesh.Clear();
        var n = pts.Count;
        // The mesh was cleared above, so with fewer than two points nothing is drawn this frame.
        if (n < 2) return;
        var cam = Fx.Cam();
        // Without a camera, the eye is placed 10 m behind the newest point along negative z.
        var eye = cam ? cam.transform.position : pts[n - 1].p - Vector3.forward * 10f;

        vs.Clear(); uv.Clear(); cs.Clear(); tri.Clear();
        // clock phase, not position phase: the band keeps scrolling even
        // while the body is parked
        var phase = (now - born) * scrollK;
        for (var i = 0; i < n; i++)
        {
            var pt = pts[i].p;
            // A forward difference is used for every point but the last, which uses a backward
            // difference.
            var tan = i < n - 1 ? pts[i + 1].p - pt : pt - pts[i - 1].p;  // along travel
            if (tan.sqrMagnitude < 1e-8f) tan = Vector3.forward;
            Vector3 side;
            if (orient == 1)            // vertical
            {
                side = Vector3.Cross(Vector3.up, tan.normalized);
                // Travel straight up or down makes this cross product vanish, so the side falls
                // back to facing the camera.
                if (side.sqrMagnitude < 0.001f) side = Vector3.Cross(tan.normalized, (eye - pt).normalized);
            }
            else if (orient == 2)       // horizontal
            {
                // Here the side is the part of world up perpendicular to the travel.
                side = Vector3.ProjectOnPlane(Vector3.up, tan.normalized);
                if (side.sqrMagnitude < 0.001f) side = Vector3.Cross(tan.normalized, (eye - pt).normalized);
            }
            else
            {
                side = Vector3.Cross(tan.normalized, (eye - pt).normalized);  // billboard
            }
            // A last fallback for when even the camera-facing side vanishes.
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tan.normalized, Vector3.up);
            side.Normalize();
            if (flatten > 0f)
            {
                // lean toward the horizontal side when the travel points at or away from the camera
                var horiz = Vector3.Cross(Vector3.up, tan.normalized);
                if (horiz.sqrMagnitude > 1e-4f)
                {
                    horiz.Normalize();
                    if (Vector3.Dot(horiz, side) < 0f) horiz = -horiz;
                    // This is 1 when the travel points straight at or away from the eye and 0 when
                    // it crosses the view.
                    var foreAft = Mathf.Abs(Vector3.Dot(tan.normalized, (eye - pt).normalized));
                    side = Vector3.Slerp(side, horiz, flatten * GuyFx.SS(0.5f, 0.9f, foreAft)).normalized;
                }
            }
            // Age runs from 0 at the newest point to 1 when the point expires.
            var age = Mathf.Clamp01((now - pts[i].t) / life);
            // width rises from the head to its peak, then thins toward the tail
            var pk = Mathf.Clamp(peakAt, 0.02f, 0.9f);
            // With the defaults, the width is 0.7 at age 0, peaks at 1.5 at age 0.35 and ends at
            // 0.5; since the edges sit at ±half × 0.5, half is the full width.
            var half = age < pk
                ? Mathf.Lerp(wHead, wMid, Mathf.SmoothStep(0f, 1f, age / pk))
                : Mathf.Lerp(wMid, wTail, Mathf.SmoothStep(0f, 1f, (age - pk) / (1f - pk)));
            // Alpha is zero at the newest point, rises over the first 12% of life, and falls off
            // with the square of age, so age 0.5 keeps a quarter.
            var a = alpha
                  * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Mathf.Max(0.005f, headRamp))) // fades in at the newest end
                  * (1f - age) * (1f - age)                                                    // fades out at the oldest end
                  // an explicit near distance replaces the default fade near the camera
                  * (nearOverride > 0f ? GuyFx.SS(nearOverride, nearOverride * 2f, (eye - pt).magnitude)
                     : QuadAnim.NearFade(eye, pt, nearSize));

            // u runs along the band with age and also slides with the clock phase; v runs from 0
            // to 1 across the band.
            var u = age * tiles + phase;
            var white = new Color(1f, 1f, 1f, a);
            var clear = new Color(1f, 1f, 1f, 0f);
            var rings = shoulder > 0f ? 5 : 3;
            if (rings == 3)
            {
                vs.Add(pt - side * half * 0.5f); vs.Add(pt); vs.Add(pt + side * half * 0.5f);
                uv.Add(new Vector2(u, 0f)); uv.Add(new Vector2(u, 0.5f)); uv.Add(new Vector2(u, 1f));
                // Clear edges and an opaque centre give the band soft sides through vertex colour.
                cs.Add(clear); cs.Add(white); cs.Add(clear);
            }
            else
            {
                // the 5-ring ribbon (shoulder): the band's middle holds more
                // of its alpha across its width
                var mid = new Color(1f, 1f, 1f, a * shoulder);
                vs.Add(pt - side * half * 0.5f);  vs.Add(pt - side * half * 0.22f);
                vs.Add(pt);
                vs.Add(pt + side * half * 0.22f); vs.Add(pt + side * half * 0.5f);
                uv.Add(new Vector2(u, 0f)); uv.Add(new Vector2(u, 0.28f)); uv.Add(new Vector2(u, 0.5f)); uv.Add(new Vector2(u, 0.72f)); uv.Add(new Vector2(u, 1f));
                cs.Add(clear); cs.Add(mid); cs.Add(white); cs.Add(mid); cs.Add(clear);
            }
            if (i > 0)
            {
                // j0 is the first vertex of the previous point's row; each pair of neighbouring
                // columns between the two rows makes two triangles, so n points give (n - 1) ×
                // (rings - 1) × 2 triangles.
                var j0 = (i - 1) * rings;
                for (var q = 0; q < rings - 1; q++)
                {
                    var a0 = j0 + q; var b0 = j0 + q + 1;
                    var c0 = j0 + rings + q; var d0 = j0 + rings + q + 1;
                    tri.Add(a0); tri.Add(b0); tri.Add(c0);
                    tri.Add(b0); tri.Add(d0); tri.Add(c0);
                }
            }
        }

        // Vertices are set before the triangles that index them.
        mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetColors(cs); mesh.SetTriangles(tri, 0);
        mesh.RecalculateBounds();
        mpb.SetColor("_TintColor", c);
        mpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f)); // scroll along the band, not the object
        mr.SetPropertyBlock(mpb);
    }
}

public static class Styles
{
    public static ConfigEntry<string> HirudoraStyle, NightGuyDragonStyle;

    public static void Bind(ConfigFile c)
    {
        // Both options take one of two fixed strings, and their defaults are the newer looks.
        HirudoraStyle = c.Bind("Visual styles", "HirudoraStyle", "Pass08", new ConfigDescription(
            "Hirudora's tiger. Pass08 = the straight tiger head with pointed ears and stripes inside a body of compressed air (default). Pass07 = the 0.6.0 three-quarter head with the Storm face. Restart the game after switching back to Pass07.",
            new AcceptableValueList<string>("Pass07", "Pass08")));
        NightGuyDragonStyle = c.Bind("Visual styles", "NightGuyDragonStyle", "Inside", new ConfigDescription(
            "Night Guy's dragon. Inside = Guy rides inside the dragon's head and body, pointing straight down your aim (default). Pass07 = the 0.6.0 dragon head arched over and ahead of him.",
            new AcceptableValueList<string>("Pass07", "Inside")));

        // Migration: config files older than this schema that still hold the
        // old "Pass07" looks are moved once to the new defaults. Files already
        // at schema 1 or newer are left alone.
        ConfigEntry<int> schema = c.Bind("Meta", "Styles schema", 0,
            "Internal. Style configs older than the current schema get the new default looks once.");
        if (schema.Value < 1)
        {
            // Both old values are joined with '/' here and split apart again for the log line
            // below.
            var was = HirudoraStyle.Value + "/" + NightGuyDragonStyle.Value;
            if (HirudoraStyle.Value == "Pass07") HirudoraStyle.Value = "Pass08";
            if (NightGuyDragonStyle.Value == "Pass07") NightGuyDragonStyle.Value = "Inside";
            // Saving the schema as 1 means this migration runs once per config file.
            schema.Value = 1;
            c.Save();
            Plugin.Log.LogInfo($"MIGHTGUY_CONFIG styles schema 0 -> 1: HirudoraStyle {was.Split('/')[0]} -> {HirudoraStyle.Value}, NightGuyDragonStyle {was.Split('/')[1]} -> {NightGuyDragonStyle.Value}");
        }

        // Changing either option re-applies all style settings while the game runs, and the call
        // below applies them once at startup.
        HirudoraStyle.SettingChanged += (o, e) => Apply();
        NightGuyDragonStyle.SettingChanged += (o, e) => Apply();
        Apply();
    }

    public static void Apply()
    {
        // A null entry, as before Bind has run, counts as Pass07.
        bool h8 = HirudoraStyle != null && HirudoraStyle.Value == "Pass08";

        TigerFx.FineStripes = h8;
        TigerFx.Shape = h8;
        // Pass07 turns the tiger head by 45° yaw, -8° pitch and -12° roll; Pass08 keeps it
        // straight.
        TigerFx.HeadYaw = h8 ? 0f : 45f;
        TigerFx.HeadPitch = h8 ? 0f : -8f;
        TigerFx.HeadRoll = h8 ? 0f : -12f;
        TigerFx.AxisFix = h8;
        TigerFx.Ribbons = h8 ? 0f : 40f;
        TigerFx.Trail = h8;                       // the fading ghost behind the head
        TigerFx.Scale = h8 ? 1.8f : 2.2f;
        TigerFx.Ahead = h8 ? 4f : 2.5f;
        TigerFx.ShadeK = h8 ? 0.35f : 0.6f;
        TigerFx.ShadeTint = h8 ? new Color(0.04f, 0.05f, 0.1f) : new Color(0.1f, 0.13f, 0.22f);
        // the fur shell around the torso belongs to the Pass07 look only
        TigerBodyFx.Fur3D = !h8;
        HirudoraLook.MaskIn3D = h8 ? 0f : 1f;
        FxLook.TigerSheath = h8;

        // As with the tiger, a null entry picks the Pass07 values.
        bool dragonInside = NightGuyDragonStyle != null && NightGuyDragonStyle.Value == "Inside";
        DragonFx.Centre = dragonInside;
        DragonFx.AxisFix = dragonInside;
        DragonFx.ChargeScale = dragonInside ? 0.34f : 0.25f;
        // Inside: the head rests in the chest, a little ahead, facing the aim
        DragonFx.HeadUp = dragonInside ? 0.7f : 2.6f;
        DragonFx.HeadAhead = dragonInside ? 6.7f : 4.5f;
        DragonFx.HeadSide = dragonInside ? 0f : 0.8f;
        DragonFx.HeadYaw = dragonInside ? 0f : 35f;
        DragonFx.HeadPitch = dragonInside ? 0f : 22f;
        DragonFx.ArchUp = dragonInside ? 2.6f : 1.5f;
        DragonFx.GatherSide = dragonInside ? 0f : 0.8f;
        DragonFx.GatherPitch = dragonInside ? 10f : 22f;
        DragonFx.GatherYaw = dragonInside ? 0f : 50f;
        DragonFx.GatherTurn = dragonInside ? 2.2f : 1.3f;
        // Inside: dimmer so the aim and Guy stay readable through the dragon
        DragonFx.AimClearAlpha = dragonInside ? 0.6f : 1f;
        DragonFx.GuyClearAlpha = dragonInside ? 0.3f : 1f;
        DragonFx.BodyAlpha = dragonInside ? 0.6f : 0.95f;
        DragonFx.Near = dragonInside ? 3f : 3.5f;
        DragonFx.Far = dragonInside ? 6.5f : 8.5f;
        DragonFx.BodyNear = dragonInside ? 5f : 4.5f;
        // The far body distance is the same for both looks.
        DragonFx.BodyFar = 9f;
        FxLook.DragonSheath = dragonInside;
        Plugin.Log.LogInfo($"MIGHTGUY_STYLE Hirudora={(h8 ? "Pass08" : "Pass07")} NightGuyDragon={(dragonInside ? "Inside" : "Pass07")}");
    }
}
