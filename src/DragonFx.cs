/*
 * Two visual effects for one character's night attack: a dragon whose mesh vertices are re-posed
 * every frame, and a simpler glow and steam look on the character. DragonFx.Make loads the volume
 * mesh, makes a body mesh and a rim mesh that share one world-vertex array but have their own
 * colour arrays, measures the snout, builds the shared keep mask and poses the first frame.
 * Charge, Strike, then Burst or Dissipate set timestamps, and LateUpdate reads them to blend the
 * gather pose, charge pose and strike pull, and to fade the dragon out. Each frame the head is
 * placed rigidly, a spline spine is built through control points, and body vertices are laid out
 * by arc length along it; the sheath, eyes, vapor and wisps follow. NightGuyLook runs Make, Charge
 * and Release, emitting puffs at accumulated rates until Release or a 4 s limit destroys it.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>
    /// The night fire as a dragon built from a volume mesh: a rigid head on a
    /// spine-driven neck, tapering back to a tail, with eyes, vapor and flame wisps.
    /// It spawns its own renderers (GuyFx.VolPart) parented to its own GameObject.
    /// </summary>
    public sealed class DragonFx : MonoBehaviour
    {
        /// <summary>
        /// Scale factors turning mesh units into world units. With Centre off, the size lerps from
        /// Scale (times 0.55 to 1 over the gather) to ChargeScale as the charge blends in. With
        /// Centre on, only ChargeScale is used, times GatherScale0 to 1. Scale is also the divisor
        /// of the nose glow size.
        /// </summary>
        public static float Scale = 0.26f;
        public static float ChargeScale = 0.34f;
        /// <summary>
        /// Non-centred gather placement: the head sits 0.8 + GatherRise above the core, GatherAhead
        /// forward and GatherSide right, each offset scaled by gather progress gk.
        /// </summary>
        public static float GatherRise = 2.4f;
        public static float GatherAhead = 3.5f;
        public static float GatherSide = 0f;
        /// <summary>
        /// GatherPitch and GatherYaw turn the flat forward heading that the gather heading swings
        /// to; the centred branch of LateUpdate replaces that heading.
        /// </summary>
        public static float GatherPitch = 10f;       // head-first charge: forward, not up
        public static float GatherYaw = 0f;
        /// <summary>
        /// Length in mesh units, measured from the snout along z. Vertices within it move rigidly
        /// with the head, and those beyond follow the spine. It is also the span of the
        /// cross-section bins and the depth of the reveal's starting edge.
        /// </summary>
        public static float HeadLen = 22f;
        /// <summary>
        /// Cross-section scale at the tail end. Body vertices shrink from 1 toward Taper by
        /// prog^0.7. Example: prog 0.5 gives 0.5^0.7 ≈ 0.616, so the scale is 1 − 0.78·0.616 ≈
        /// 0.52.
        /// </summary>
        public static float Taper = 0.22f;
        /// <summary>
        /// Peak alpha of the body layer; RimGainD scales the rim layer's grazing-angle alpha.
        /// </summary>
        public static float BodyAlpha = 0.6f;
        public static float RimGainD = 1.1f;
        /// <summary>
        /// Viewpoint distance range passed to GuyFx.NearK for head vertices, eyes and the nose
        /// glow; BodyNear/BodyFar serve the same role for body vertices.
        /// </summary>
        public static float Near = 3f, Far = 6.5f;
        /// <summary>
        /// Non-centred charge head position relative to the core: HeadUp along world up, HeadAhead
        /// along dir, HeadSide along rt. HeadYaw and HeadPitch rotate the charge heading.
        /// </summary>
        public static float HeadUp = 0.7f, HeadAhead = 6.7f, HeadSide = 0f;
        public static float HeadYaw = 0f;
        public static float HeadPitch = 0f;
        /// <summary>
        /// Also lifts the middle of the gather neck arc, by 0.8 times this value.
        /// </summary>
        public static float ArchUp = 2.6f;   // peak of the neck's ascent
        public static float BodyNear = 5f, BodyFar = 9f;
        /// <summary>
        /// Sideways sway of the charge spine control points. It ramps from zero at point 1 to full
        /// at point 5.
        /// </summary>
        public static float Amp = 1.1f;
        /// <summary>
        /// Base size of the three eye quads.
        /// </summary>
        public static float EyeSize = 0.8f;
        public static float WhiskerX = 4.5f; // snout verts wider than this are masked
        /// <summary>
        /// Radii in mesh units, measured from the z axis. Vertices farther out fade from the keep
        /// mask over 1.5 units; HeadR applies within 24 units of the snout and BodyR beyond.
        /// </summary>
        public static float HeadR = 5f, BodyR = 5.2f;
        /// <summary>
        /// Flame flicks per second, raised 1.6× once charging.
        /// </summary>
        public static float Wisps = 16f;
        /// <summary>
        /// When false, Make returns null and no dragon is made.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Cone half-angles in degrees. While charging and before a strike, a vertex seen inside
        /// the cone around the camera's forward has its alpha capped at AimClearAlpha. A vertex
        /// inside the cone toward the character and in front of it has its alpha capped at
        /// GuyClearAlpha.
        /// </summary>
        public static float AimClear = 4f, AimClearAlpha = 0.6f;
        public static float GuyClear = 7f, GuyClearAlpha = 0.3f;
        /// <summary>
        /// Speed at which the gather heading turns from straight up to forward. The smoothstep
        /// input is gk·GatherTurn minus 0.1 (centred) or 0.15, so at gk 0.5 the turn is already
        /// complete.
        /// </summary>
        public static float GatherTurn = 2.2f;
        /// <summary>
        /// AxisLog makes DragonAxis log at most every 0.05 s. AxisFix rotates the head frame so the
        /// measured snout axis axV lands on the heading.
        /// </summary>
        public static bool AxisLog = false;
        public static bool AxisFix = true;
        public static float FaceY = 0.05f, FaceZ = 1.45f;

        // Centred mode: the dragon is placed so a point along its head sits on the body.
        public static bool Centre = true;
        public static float GuyAlong = 0.85f;    // fraction of the head length pinned to the centre point
        /// <summary>
        /// CentreUp raises the centre point above the core. GatherScale0 is the starting size
        /// fraction. GatherUpPitch rotates the gather heading about the side axis by up to that
        /// many degrees, and GatherSink lowers the gather centre point; both shrink to zero as gk
        /// reaches 1.
        /// </summary>
        public static float CentreUp = 0.1f, GatherScale0 = 0.6f, GatherUpPitch = 28f, GatherSink = 0.9f;

        /// <summary>
        /// Every enabled DragonFx, kept by OnEnable/OnDisable so Find can look up a body's dragon.
        /// </summary>
        static readonly List<DragonFx> live = new List<DragonFx>();

        /// <summary>
        /// Static and shared by all instances. It is built in Make only when missing or when the
        /// vertex count changes. Values run continuously from 0 to 1: they multiply vertex alpha,
        /// and below 0.5 a vertex counts as masked for axis, wisp and shatter picks.
        /// </summary>
        static float[] keepK;                        // per-vert: 1 = keep (head/collar/snout), 0 = mane plate
        Vector3 axV; bool axVSet;
        int[] axTip, axMid;                              // verts at the snout tip and mid-head, for the measured axis
        /// <summary>
        /// Angle statistics gathered by DragonAxis during the full charge and logged once in
        /// OnDestroy.
        /// </summary>
        float axMax, axMaxMesh, axMaxAim, axLogT, axSum; int axN;
        Vector3 guyLocal;
        CharacterBody body;
        VolMesh vm;
        Mesh bodyMesh, rimMesh;
        /// <summary>
        /// World positions written every LateUpdate and assigned to both meshes; Shatter and the
        /// wisps sample them too. cb and cr are the per-vertex colours of the body and rim meshes.
        /// </summary>
        Vector3[] wv;
        Color[] cb, cr;
        MeshRenderer brd, rrd;
        Vector3 dir;                 // launch direction
        float born;
        float wispAcc;
        Vector3 strikePoint;         // the commit point, captured at Strike
        /// <summary>
        /// A negative value means the event has not happened yet; LateUpdate, Find and SheathUpdate
        /// branch on the sign.
        /// </summary>
        float chargeAt = -1, strikeAt = -1, burstAt = -1, fadeAt = -1;
        float zSnout, lenTotal;      // snout = minimum z of the mesh; length along z

        float vapAcc;
        Vector3 eyeL, eyeR;
        bool haveEyes;
        [System.NonSerialized] public Vector3 FaceFwd, FacePos;
        [System.NonSerialized] public float FaceScale;
        int npoly;
        // The vapor sheath around the snout axis.
        VaporSheath sheath;
        /// <summary>
        /// Twelve bins over the first HeadLen units. Each holds the mean x,y of the kept vertices
        /// in it; empty bins stay zero.
        /// </summary>
        Vector2[] xsec;                                  // mean x,y cross-section per bin along the head

        /// <summary>
        /// Returns null when the effect is off, the body is gone or the mesh fails to load. A
        /// near-zero direction falls back to the body's forward.
        /// </summary>
        public static DragonFx Make(CharacterBody b, Vector3 d)
        {
            if (!On || !b) return null;
            VolMesh vm = VolMesh.Load("dragon_body.json");
            if (vm == null) return null;
            GameObject go = new GameObject("MightGuyDragon");
            DragonFx f = go.AddComponent<DragonFx>();
            f.body = b; f.vm = vm;
            f.dir = d.sqrMagnitude > 0.01f ? d.normalized : b.transform.forward;
            f.born = Time.time;
            f.bodyMesh = vm.Instance("DragonBody");
            f.rimMesh = vm.Instance("DragonRim");
            f.wv = new Vector3[vm.v.Length]; f.cb = new Color[vm.v.Length]; f.cr = new Color[vm.v.Length];
            f.brd = GuyFx.VolPart(go.transform, f.bodyMesh, GuyFx.VolDragonBody, "dragonBody");
            f.rrd = GuyFx.VolPart(go.transform, f.rimMesh, GuyFx.VolDragonRim, "dragonRim");
            // zSnout is the smallest z, the snout tip; lenTotal is the mesh's full z span. Every
            // along-axis distance below is measured from zSnout.
            float zf = float.MaxValue, zb = float.MinValue;
            foreach (Vector3 vv in vm.v) { zf = Mathf.Min(zf, vv.z); zb = Mathf.Max(zb, vv.z); }
            f.zSnout = zf; f.lenTotal = zb - zf;
            Vector3 fE = Vector3.zero, fR = Vector3.zero; int nE = 0, nR = 0;
            for (int i = 0; i < vm.v.Length; i++)
            {
                Vector2 u = vm.uv[i];
                if (u.x < 0.17f && u.y > 0.2f && u.y < 0.32f && vm.v[i].z - zf < 25f)
                { if (vm.v[i].x < 0) { fE += vm.v[i]; nE++; } else { fR += vm.v[i]; nR++; } }
            }
            // Eye positions in mesh units. LateUpdate maps them through the same head frame as
            // head vertices, with x widened by 4%.
            f.eyeL = new Vector3(-2.4f, 0.68f, -8.8f); f.eyeR = new Vector3(2.4f, 0.68f, -8.8f);
            f.haveEyes = true;
            // Builds the mask once for all dragons sharing this vertex count.
            if (keepK == null || keepK.Length != vm.v.Length)
            {
                keepK = new float[vm.v.Length];
                int masked = 0;
                for (int i = 0; i < vm.v.Length; i++)
                {
                    Vector3 vv = vm.v[i]; float alongv = vv.z - zf; float r = new Vector2(vv.x, vv.y).magnitude;
                    float kk;
                    // Snout zone, the first 6 units: vertices fade as |x| passes WhiskerX over 1
                    // unit. Example: |x| = 5 gives 0.5, which is kept; |x| = 5.5 gives 0, which is
                    // masked.
                    if (alongv < 6f) kk = 1f - Mathf.Clamp01((Mathf.Abs(vv.x) - WhiskerX) / 1f);
                    else { float R = alongv < 24f ? HeadR : BodyR; kk = 1f - Mathf.Clamp01((r - R) / 1.5f); }
                    keepK[i] = kk; if (kk < 0.5f) masked++;
                }
                Plugin.Log.LogInfo("MIGHTGUY_DRAGON masked " + masked + "/" + vm.v.Length + " verts (whiskers, mane plates)");
            }
            Plugin.Log.LogInfo("MIGHTGUY_DRAGON make verts=" + vm.v.Length + " len=" + f.lenTotal.ToString("0.0")
                + " eyes=" + f.haveEyes + (f.haveEyes ? " L=" + f.eyeL.ToString("0.0") + " R=" + f.eyeR.ToString("0.0") : ""));
            // The sheath exists only if FxLook.DragonSheath is set at creation; SheathUpdate and
            // Burst check for it.
            if (FxLook.DragonSheath) f.MakeSheath();
            // Poses the first frame at once, so wv and both meshes hold real positions even if
            // Burst and Shatter come before the first LateUpdate.
            f.LateUpdate();
            return f;
        }
        // The vapor sheath: three layers (deep, inner, additive rim) plus streams.
        void MakeSheath()
        {
            // SheathUpdate rewrites the alphas of layers 0, 1 and 2 by index, so this add order
            // (deep, inner, rim) must stay.
            sheath = VaporSheath.Make("MightGuyDragonSheath");
            sheath.Tag = "night";
            sheath.Add(GuyFx.MVapA, new Color(0.42f, 0.02f, 0.03f, 1f), 1.0f, 1.00f, FxLook.DS_ADeep, 0f, 0.12f, 0.26f, 0f, 2.2f, 0f);
            sheath.Add(GuyFx.MVapA, new Color(0.62f, 0.05f, 0.04f, 1f), 0.8f, 0.72f, FxLook.DS_AInner, 0f, 0.05f, 0.36f, 2.3f, 3.0f, 0.6f);
            sheath.Add(GuyFx.MVapAdd, new Color(1f, 0.17f, 0.07f, 1f), 1.05f, 0.95f, FxLook.DS_ARim, 3.0f, 0f, 0.26f, 1.2f, 2.5f, 0f);
            sheath.StreamMat = GuyFx.MAir; sheath.StreamColor = new Color(1f, 0.3f, 0.15f, 1f);
        }
        // Per-frame sheath state, driven by the current tip/axis/timing.
        void SheathUpdate(Vector3 tip, Vector3 hdir, float headW, Vector3 guy, Vector3 chargeDir,
            float gk, float ck, float sc, float fade, float now)
        {
            if (!sheath) return;
            // The sheath radii follow the dragon's current size as a ratio to ChargeScale.
            // Example: the centred gather start size 0.6·0.34 gives 0.6.
            float scm = sc / Mathf.Max(0.01f, ChargeScale);
            // The anchor sits back from the passed tip along the head by DS_Start head widths.
            sheath.Anchor = tip - hdir * headW * FxLook.DS_Start;
            // After a strike the axis locks to the charge direction; before one, it blends from
            // the head heading by ck.
            sheath.Axis = strikeAt >= 0f ? chargeDir : Vector3.Slerp(hdir, chargeDir, ck).normalized;
            // The depth values are non-zero only on the peer with effective authority over the
            // body.
            bool auth = body && body.hasEffectiveAuthority;
            sheath.DepthA = auth ? FxLook.DS_DepthA : 0f;
            sheath.DepthB = auth ? FxLook.DS_DepthB : 0f;
            sheath.R0 = FxLook.DS_R0 * scm; sheath.R1 = FxLook.DS_R1 * scm; sheath.R2 = FxLook.DS_R2 * scm;
            sheath.Swell = FxLook.DS_Swell;
            sheath.Length = FxLook.DS_Len;
            sheath.FrontFade = FxLook.DS_Front; sheath.TailFrom = FxLook.DS_Tail;
            sheath.Undulate = FxLook.DS_Und; sheath.Sag = FxLook.DS_Sag * ck;
            sheath.NearA = FxLook.DS_NearA; sheath.NearB = FxLook.DS_NearB;
            sheath.HasClear = true; sheath.ClearAt = guy; sheath.ClearRadius = FxLook.DS_Clear; sheath.ClearAlpha = FxLook.DS_ClearA;
            // burst2 is 0 before a strike. Afterwards GuyFx.SS is fed the time since the strike
            // divided by the hold, which is clamped to 0.1–1 s and to at least 0.05.
            float burst2 = strikeAt >= 0f
                ? GuyFx.SS(0f, 1f, (now - strikeAt) / Mathf.Max(0.05f, Mathf.Clamp(Tuning.NightGuyHold.Value, 0.1f, 1f))) : 0f;
            // Length starts at 30% early in the gather and moves toward DS_BunchLen times that
            // after a strike; the radius and flicker follow burst2 the same way.
            sheath.LenMul = Mathf.Lerp(0.3f, 1f, gk) * Mathf.Lerp(1f, FxLook.DS_BunchLen, burst2);
            sheath.RMul = Mathf.Lerp(1f, FxLook.DS_BunchR, burst2);
            sheath.Flick = 1f + burst2 * 1.5f;
            // Alpha follows the dragon's fade g and rises from 20% to full through the gather.
            sheath.AlphaMul = fade * Mathf.Lerp(0.2f, 1f, gk);
            sheath.Streams = Mathf.RoundToInt(FxLook.DS_Streams); sheath.StreamW = FxLook.DS_StreamW;
            sheath.StreamLife = FxLook.DS_StreamLife; sheath.StreamU = 0.22f; sheath.StreamOut = 1f;
            // re-tune layer alphas + gap each frame (cheap) so the slider reacts
            if (sheath.layers.Count >= 3)
            {
                sheath.layers[0].alpha = FxLook.DS_ADeep;
                sheath.layers[1].alpha = FxLook.DS_AInner;
                sheath.layers[2].alpha = FxLook.DS_ARim;
                foreach (var ly in sheath.layers) ly.gap = FxLook.DS_Gap;
            }
            // Measure is on only when the charge is fully blended and no strike has happened.
            sheath.Measure = ck >= 0.99f && strikeAt < 0f;
        }
        /// <summary>
        /// Callback that Burst hands to sheath.Drive. Each call throws 26 steam puffs along dir,
        /// every third one bright orange.
        /// </summary>
        void SheathDriveFray(VaporSheath sh)
        {
            Vector3 F = dir, G = DrivePoint;
            for (int k = 0; k < 26; k++)
            {
                float u = Random.Range(0f, 1f);
                Vector3 ringC = sh.RingCentre(u);
                float rr = sh.RingRadius(u);
                Vector3 rad = Vector3.ProjectOnPlane(Random.onUnitSphere, F).normalized;
                // Each start point lies 30–80% of the way from a random point on a sheath ring
                // toward the drive point.
                Vector3 start = Vector3.Lerp(ringC + rad * rr * Random.Range(0.3f, 1f), G, Random.Range(0.3f, 0.8f));
                GuyFx.SteamPuff(start, F * Random.Range(FxLook.DS_Drive * 0.5f, FxLook.DS_Drive) + rad * Random.Range(4f, 12f) + Vector3.up * Random.Range(0f, 4f),
                    Random.Range(3f, 5f), Random.Range(0.4f, 0.65f),
                    (k % 3 == 0) ? new Color(1f, 0.3f, 0.14f, 0.6f) : new Color(0.62f, 0.04f, 0.03f, 0.62f));
            }
        }

        // The snout axis in the head frame: mean of the tip verts minus mean of the
        // mid-head verts, z flipped. Also collects the cross-section centres along the head.
        void EnsureAxV()
        {
            // Runs once per instance. It reads keepK, so it must follow Make's mask build.
            if (axVSet) return;
            axVSet = true;
            Vector3 sn = Vector3.zero, jt = Vector3.zero; int nS = 0, nJ = 0;
            xsec = new Vector2[12];
            int[] counts = new int[12];
            for (int i = 0; i < vm.v.Length; i++)
            {
                if (keepK[i] < 0.5f) continue;
                float along = vm.v[i].z - zSnout;
                // Tip vertices lie within 1.5 units of the snout and mid-head vertices 8–14 units
                // back; DragonAxis uses the same bands.
                if (along < 1.5f) { sn += vm.v[i]; nS++; }
                else if (along > 8f && along < 14f) { jt += vm.v[i]; nJ++; }
                // Bin index is along/HeadLen·11. With HeadLen 22, along 11 gives bin 5 and along
                // 22 gives bin 11.
                if (along <= HeadLen) { int b = Mathf.Clamp((int)(along / HeadLen * 11f), 0, 11); xsec[b] += new Vector2(vm.v[i].x, vm.v[i].y); counts[b]++; }
            }
            for (int b = 0; b < 12; b++) if (counts[b] > 0) xsec[b] /= counts[b];
            if (nS > 0 && nJ > 0)
            {
                Vector3 d = (sn / nS) - (jt / nJ);
                // Head vertices are placed at headCenter − F·along, so mesh +z points backward.
                // Since the snout has the smaller z, d.z is negative, and flipping it makes the
                // axis point forward in the head frame.
                axV = new Vector3(d.x, d.y, -d.z).normalized;
                Plugin.Log.LogInfo("MIGHTGUY_AXIS dragon mesh snout axis (head frame) " + axV.ToString("0.000"));
            }
            else axV = Vector3.forward;
        }
        // The head centre that puts the mesh point GuyAlong along the head onto `centre`.
        Vector3 CentreTip(Vector3 d, Vector3 centre, float sc)
        {
            // Builds the same head rotation as LateUpdate's AxisFix branch, so the pinned point
            // matches where the vertices are drawn.
            EnsureAxV();
            Vector3 ru = Vector3.ProjectOnPlane(Vector3.up, d);
            // When d is vertical, up projects to nothing, so forward serves as the up hint.
            if (ru.sqrMagnitude < 0.01f) ru = Vector3.forward;
            ru.Normalize();
            Quaternion head = Quaternion.LookRotation(d, ru);
            if (AxisFix) head = head * Quaternion.FromToRotation(axV, Vector3.forward);
            // Example: GuyAlong 0.85 gives bin (int)9.35 = 9, alongV = 18.7 mesh units, and 6.36 m
            // behind the snout point at scale 0.34.
            int b = Mathf.Clamp((int)(GuyAlong * 11f), 0, 11);
            Vector2 xs = xsec != null ? xsec[b] : Vector2.zero;
            float alongV = GuyAlong * HeadLen;
            // The returned point is the snout position: adding the rotated, scaled offset of that
            // head point brings it back onto centre.
            return centre - head * new Vector3(xs.x, xs.y, -alongV) * sc;
        }
        void OnDestroy()
        {
            // The sheath is killed only if Burst has not already handed it off; both mesh
            // instances belong to this component.
            if (sheath) sheath.Kill();
            if (bodyMesh) Destroy(bodyMesh); if (rimMesh) Destroy(rimMesh);
            if (axN > 0) Plugin.Log.LogInfo("MIGHTGUY_AXIS night end (charge) chargePitch=" + (Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0.0") + " snoutVsCharge max=" + axMax.ToString("0.00") + " mean=" + (axSum / axN).ToString("0.00") + " meshAxisVsCharge max=" + axMaxMesh.ToString("0.00") + " snoutVsAim max=" + axMaxAim.ToString("0.00") + " deg samples=" + axN);
        }

        void DragonAxis(Vector3 tip, Vector3 hdir, float headW, Vector3 guy, Vector3 chargeDir, float ck, float sc)
        {
            // Index lists of tip and mid-head vertices, built lazily once and skipping masked
            // vertices.
            if (axTip == null)
            {
                var tl = new List<int>(); var ml = new List<int>();
                for (int i = 0; i < vm.v.Length; i++)
                {
                    float along = vm.v[i].z - zSnout;
                    if (keepK[i] < 0.5f) continue;
                    if (along < 1.5f) tl.Add(i);
                    else if (along > 8f && along < 14f) ml.Add(i);
                }
                axTip = tl.ToArray(); axMid = ml.ToArray();
            }
            // Samples only while the charge is fully blended and before any strike, burst or fade.
            if (ck < 0.99f || strikeAt >= 0f || burstAt >= 0f || fadeAt >= 0f || axTip.Length == 0 || axMid.Length == 0) return;
            Vector3 sum = Vector3.zero, mid = Vector3.zero;
            foreach (int i in axTip) sum += wv[i];
            foreach (int i in axMid) mid += wv[i];
            // Measured from this frame's posed world positions, so it must run after wv is filled.
            Vector3 meshAxis = (sum / axTip.Length) - (mid / axMid.Length);
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : chargeDir;
            float vsAim = Vector3.Angle(hdir, aim);
            float vsCharge = Vector3.Angle(hdir, chargeDir), meshVsCharge = Vector3.Angle(meshAxis, chargeDir);
            axMax = Mathf.Max(axMax, vsCharge); axMaxMesh = Mathf.Max(axMaxMesh, meshVsCharge); axMaxAim = Mathf.Max(axMaxAim, vsAim); axSum += vsCharge; axN++;
            if (AxisLog && Time.time - axLogT > 0.05f)
            {
                axLogT = Time.time; Vector3 cv = guy - tip;
                // The core's distance behind the passed tip along the head, reported as a fraction
                // of head width, plus its distance off the head axis.
                float alongHead = Vector3.Dot(cv, -hdir), offAxis = Vector3.ProjectOnPlane(cv, hdir).magnitude;
                Plugin.Log.LogInfo("MIGHTGUY_AXIS night t=" + (Time.time - born).ToString("0.00") + " snoutVsCharge=" + vsCharge.ToString("0.00") + " meshAxisVsCharge=" + meshVsCharge.ToString("0.00") + " snoutVsAim=" + vsAim.ToString("0.00") + " guyAlongHead=" + (alongHead / Mathf.Max(0.01f, headW)).ToString("0.00") + " guyOffAxis=" + offAxis.ToString("0.00") + "m headR=" + (HeadR * sc).ToString("0.00") + "m");
            }
        }

        void OnEnable() { live.Add(this); }
        void OnDisable() { live.Remove(this); }
        /// <summary>
        /// Returns the first live dragon for the body that is neither bursting nor fading, or null.
        /// </summary>
        public static DragonFx Find(CharacterBody b)
        { foreach (DragonFx f in live) if (f && f.body == b && f.burstAt < 0f && f.fadeAt < 0f) return f; return null; }

        /// <summary>
        /// Each call restarts the 0.18 s charge blend and replaces the heading.
        /// </summary>
        public void Charge(Vector3 d) { chargeAt = Time.time; dir = d.normalized; }
        public void Strike(Vector3 p)
        {
            // Only the first strike counts.
            if (strikeAt >= 0f) return;
            strikeAt = Time.time; strikePoint = p;
            // A bright flash at the strike point, held for the release window.
            float hold = Mathf.Clamp(Tuning.NightGuyHold.Value, 0.1f, 1f);
            // Two additive quads at the strike point, a wide orange one and a smaller white core,
            // each lasting the hold plus 0.05 s.
            QuadAnim.Play(GuyFx.SoftAdd, p, p, Vector3.one * 7f, Vector3.one * 1.4f, Quaternion.identity, true, new Color(1f, 0.35f, 0.2f, 0.9f), hold + 0.05f, 0, 0);
            QuadAnim.Play(GuyFx.SoftAdd, p, p, Vector3.one * 3.5f, Vector3.one * 0.9f, Quaternion.identity, true, new Color(1f, 0.95f, 0.9f, 1f), hold + 0.05f, 0, 0);
        }
        /// <summary>The strike point, or 3 ahead of the body before any strike.</summary>
        Vector3 DrivePoint => strikeAt >= 0f ? strikePoint : (body ? body.corePosition + dir * 3f : transform.position);
        public void Burst()
        {
            // Happens once. The sheath is handed to Drive with the fray callback and the field is
            // cleared, so OnDestroy does not kill it.
            if (burstAt < 0f)
            {
                burstAt = Time.time; Shatter(1f);
                if (sheath) { sheath.Drive(DrivePoint, dir, FxLook.DS_DriveDur, SheathDriveFray); sheath = null; }
            }
        }
        /// <summary>
        /// Ignored once a burst or fade has begun; the shatter is lighter than a burst.
        /// </summary>
        public void Dissipate() { if (fadeAt < 0f && burstAt < 0f) { fadeAt = Time.time; Shatter(0.45f); } }

        void Shatter(float k)
        {
            // A burst gives 40 puffs; a dissipate gives round(18) = 18.
            int puffs = Mathf.RoundToInt(40f * k);
            for (int i = 0; i < puffs; i++)
            {
                int vi = Random.Range(0, wv.Length);           // a surface vertex: smoke + stills
                // Up to six retries to leave masked vertices; a masked pick can still survive.
                for (int t = 0; t < 6 && keepK != null && keepK[vi] < 0.5f; t++) vi = Random.Range(0, wv.Length);   // retry off the masked mane plates
                Vector3 at = wv[vi];
                float sz = Random.Range(2.0f, 3.6f);
                QuadAnim.Play(GuyFx.FireRed, at, at + Random.insideUnitSphere * 3f + Vector3.up * Random.Range(1f, 3f),
                    new Vector3(sz * 0.7f, sz, 1f), new Vector3(sz * 1.2f, sz * 1.8f, 1f), Quaternion.Euler(0f, 0f, Random.Range(-40f, 40f)), true,
                    new Color(1f, 1f, 1f, 0.85f), Random.Range(0.4f, 0.75f), 8, 8);
                if (i % 2 == 0) GuyFx.SteamPuff(at, Random.insideUnitSphere * 4f + Vector3.up * 2f,
                    Random.Range(2.4f, 4f), Random.Range(0.6f, 1f), new Color(0.75f, 0.1f, 0.07f, 0.45f));
            }
            // Spark count per burst is 10 for a burst. For a dissipate, RoundToInt(4.5) rounds
            // half to even, giving 4.
            for (int k2 = 0; k2 < 4; k2++) GuyFx.Sparks(wv[Random.Range(0, wv.Length)], Vector3.up, Mathf.RoundToInt(10f * k), 9f, new Color(1f, 0.55f, 0.3f));
        }

        // --- A Catmull-Rom polyline along the body's axis, with arc length, so the
        // body can be sampled by distance along the spine. ---
        static readonly Vector3[] ctl = new Vector3[12];
        static readonly float[] arc = new float[64];
        static readonly Vector3[] poly = new Vector3[64];
        void BuildSpine(Vector3 tip, Vector3 hdir, float headW, int nctl)
        {
            // poly[0] is the snout point and poly[1] the back of the head, so arc[1] equals headW
            // and body vertices begin exactly where the rigid head ends.
            poly[0] = tip; poly[1] = tip - hdir * headW; npoly = 2;
            Vector3 neck = poly[1];
            // With 9 control points, 8 segments of 4 points plus 2 gives 34, well under the 56
            // guard.
            for (int si = 0; si < nctl - 1 && npoly < poly.Length - 8; si++)
            {
                // Each segment runs from pm to c0, with ph and c1 as neighbours. The last control
                // point only shapes the final tangent, because c1 is clamped to it.
                Vector3 ph = si == 0 ? poly[0] : si == 1 ? neck : ctl[si - 2], pm = si == 0 ? poly[1] : ctl[si - 1];
                Vector3 c0 = ctl[si], c1 = ctl[Mathf.Min(nctl - 1, si + 1)];
                if (si == 0) { ph = poly[0]; pm = poly[1]; }
                for (int k = 1; k <= 4; k++)
                {
                    float u = k / 4f, u2 = u * u, u3 = u2 * u;
                    // The Catmull-Rom cubic sampled at u = 1/4 to 1. At u = 1 the ph, pm and c1
                    // terms cancel and q equals c0.
                    Vector3 q = 0.5f * (2f * pm + (-ph + c0) * u + (2f * ph - 5f * pm + 4f * c0 - c1) * u2 + (-ph + 3f * pm - 3f * c0 + c1) * u3);
                    poly[npoly++] = q; if (npoly >= poly.Length) break;
                }
            }
            arc[0] = 0f;
            // Cumulative chord length, used by Sample as distance along the spine.
            for (int i = 1; i < npoly; i++) arc[i] = arc[i - 1] + (poly[i] - poly[i - 1]).magnitude;
        }
        void Sample(float s, out Vector3 c, out Vector3 t)
        {
            // Past the end, the spine extends in a straight line along its last segment.
            if (s >= arc[npoly - 1])
            {
                t = (poly[npoly - 1] - poly[npoly - 2]).normalized;
                c = poly[npoly - 1] + t * (s - arc[npoly - 1]); return;
            }
            // Linear search for the first point at or past s. Example: arc[1] = 5, arc[2] = 6, s =
            // 5.5 gives i = 2 and f = 0.5.
            int i = 1; while (i < npoly - 1 && arc[i] < s) i++;
            float seg = Mathf.Max(0.0001f, arc[i] - arc[i - 1]);
            float f = Mathf.Clamp01((s - arc[i - 1]) / seg);
            c = Vector3.Lerp(poly[i - 1], poly[i], f);
            // Dividing by the segment length makes t a unit tangent pointing tailward.
            t = (poly[i] - poly[i - 1]) / seg;
        }

        void LateUpdate()
        {
            // The dragon removes itself as soon as its body is gone.
            if (!body || vm == null) { Destroy(gameObject); return; }
            float now = Time.time, age = now - born;
            Vector3 c = body.corePosition;
            Vector3 dir = this.dir;
            // Flat heading, falling back to the body's forward when dir is near vertical.
            Vector3 fwd = new Vector3(dir.x, 0f, dir.z); fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : body.transform.forward;
            Vector3 rt = Vector3.Cross(Vector3.up, fwd);
            float g = 1f;
            // Fade factor g drops to 0 over 0.30 s after a burst or 0.55 s after a dissipate.
            // Example: 0.15 s into a burst gives 0.5.
            if (burstAt >= 0f) g = Mathf.Clamp01(1f - (now - burstAt) / 0.30f);
            else if (fadeAt >= 0f) g = Mathf.Clamp01(1f - (now - fadeAt) / 0.55f);
            if (g <= 0f) { Destroy(gameObject); return; }
            // gk is gather progress over the first 0.55 s; ck is charge progress over 0.18 s from
            // Charge.
            float gk = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.55f));
            float ck = chargeAt < 0f ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - chargeAt) / 0.18f));
            // Example, centred at age 0.275 s: the clamp gives 0.5, smoothstep gives 0.5, and s =
            // 0.34·lerp(0.6, 1, 0.5) = 0.272.
            float s = Centre
                ? ChargeScale * Mathf.Lerp(GatherScale0, 1f, gk)
                : Mathf.Lerp(Scale * Mathf.Lerp(0.55f, 1f, gk), ChargeScale, ck);
            float headW = HeadLen * s;
            Vector3 gLoc = c + Vector3.up * (0.8f + GatherRise * gk) + fwd * (GatherAhead * gk) + rt * (GatherSide * gk);
            Vector3 gDir = Vector3.Slerp(Vector3.up,
                    Quaternion.AngleAxis(GatherYaw, Vector3.up) * (Quaternion.AngleAxis(GatherPitch, rt) * fwd),
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(gk * GatherTurn - (Centre ? 0.1f : 0.15f))));
            // Horizontal side axis of the launch direction, falling back to rt when dir is
            // vertical.
            Vector3 side = Vector3.Cross(Vector3.up, dir); side = side.sqrMagnitude > 0.01f ? side.normalized : rt;
            Vector3 pLoc = c + Vector3.up * HeadUp + dir * HeadAhead + rt * HeadSide;
            Vector3 pDir = Quaternion.AngleAxis(HeadYaw, Vector3.up) * (Quaternion.AngleAxis(HeadPitch, side) * dir);
            // Centred mode discards the offsets above. Both headings and positions come from
            // CentreTip, which pins the GuyAlong point to the core raised by CentreUp, lowered
            // further by GatherSink·(1 − gk) during the gather.
            if (Centre)
            {
                Vector3 gUp = Quaternion.AngleAxis(-GatherUpPitch * (1f - gk), side) * dir;
                pDir = dir; gDir = gUp;
                pLoc = CentreTip(dir, c + Vector3.up * CentreUp, s);
                gLoc = CentreTip(gUp, c + Vector3.up * (CentreUp - GatherSink * (1f - gk)), s);
            }
            // The head blends from the gather pose to the charge pose by ck; the headings blend
            // the same way by slerp.
            Vector3 headCenter = Vector3.Lerp(gLoc, pLoc, ck);
            Vector3 F = Vector3.Slerp(gDir, pDir, ck).normalized;
            float s1 = 0f;
            if (strikeAt >= 0f)
            {
                // The head is pulled onto the strike point and turned along the pull.
                float cs = Mathf.Clamp01((now - strikeAt) / 0.12f);
                Vector3 oldNeck = headCenter - F * headW;
                Vector3 up = Vector3.ProjectOnPlane(Vector3.up, F); up = up.sqrMagnitude > 0.01f ? up.normalized : Vector3.up;
                // The pulled snout lands just past the strike point, shifted forward and up in
                // proportion to scale.
                Vector3 commitTip = strikePoint + dir * 0.4f + F * (4.7f * s) + up * (2.8f * s);
                headCenter = Vector3.Lerp(headCenter, commitTip, cs * cs);
                // oldNeck is taken before headCenter moves. F then turns toward the line from the
                // old back of the head to the pulled snout, so the head aligns with the pull.
                Vector3 fFix = headCenter - oldNeck;
                if (fFix.sqrMagnitude > 0.01f) F = Vector3.Slerp(F, fFix.normalized, cs).normalized;
                s1 = cs;
                s *= 1f + 0.12f * cs;                                          // glows hotter as it closes
                headW = HeadLen * s;
            }
            // neck is the back of the head, where the spine leaves it.
            Vector3 neck = headCenter - F * headW;
            // Nine control points; wave is a phase that advances 7 per second.
            int sn = 9;
            float wave = age * 7f;
            for (int k = 0; k < sn; k++)
            {
                Vector3 ap;
                // Gather pose: the first four points arc from the neck to just behind the core,
                // rising by 0.8·ArchUp and bowing back at mid-arc. Later points trail behind the
                // core with slow sine sway.
                if (k < 4)
                {
                    float uu = (k + 1f) / 4f;
                    Vector3 ep = c + Vector3.up * 0.5f - fwd * 0.35f;
                    ap = Vector3.Lerp(neck, ep, uu) + Vector3.up * ArchUp * 0.8f * Mathf.Sin(uu * Mathf.PI) - fwd * 0.8f * Mathf.Sin(uu * Mathf.PI);
                }
                else ap = c - fwd * (0.35f + (k - 3f) * 2.2f) + Vector3.up * (0.7f + 0.6f * Mathf.Sin(k + wave * 0.3f)) + rt * Mathf.Sin(k * 1.1f + wave * 0.25f) * 1.6f;
                // At gk 0 every gather point sits near the core, 0.8 up and stepped 0.3 back per
                // index.
                ap = Vector3.Lerp(c + Vector3.up * 0.8f - fwd * k * 0.3f, ap, gk);
                // Sway weight: 0 at k = 1, 0.5·Amp at k = 3, full from k = 5.
                float gA = Amp * Mathf.Clamp01((k - 1f) / (4f));
                // crest first, then an arc back behind the head.
                float kp = (k + 1f) / sn;
                // Charge pose: each point steps 2.9 back along dir from the neck. The rise follows
                // a quarter-sine that peaks near kp ≈ 0.45, and the height drops 0.55 per point
                // past k = 2. Example: k = 0 gives sin(0.244·π/2)·2.6 ≈ 0.97 up.
                Vector3 bp = neck - dir * (k + 1f) * 2.9f
                    + Vector3.up * (ArchUp * Mathf.Sin(Mathf.Clamp01(kp * 2.2f) * Mathf.PI * 0.5f) - Mathf.Max(0f, k - 2f) * 0.55f)
                    + rt * Mathf.Sin(wave - k * 0.9f) * gA + Vector3.up * Mathf.Cos(wave * 0.8f - k * 0.7f) * gA * 0.4f;
                // Blends gather and charge spines by ck.
                ctl[k] = Vector3.Lerp(ap, bp, ck);
            }
            BuildSpine(headCenter, F, headW, sn);
            Camera cam = Fx.Cam();
            // Vertex fading uses the camera position, or a point 20 behind the core when there is
            // no camera.
            Vector3 occ = cam ? cam.transform.position : c - dir * 20f;
            Vector3 faceUp = Vector3.ProjectOnPlane(Vector3.up, F);
            if (faceUp.sqrMagnitude < 0.01f) faceUp = -fwd;
            faceUp.Normalize();
            Vector3 faceRt = Vector3.Cross(faceUp, F).normalized;
            if (AxisFix)
            {
                EnsureAxV();
                // One orthogonal basis, with the mesh's own snout axis turned onto F.
                Quaternion head = Quaternion.LookRotation(F, faceUp) * Quaternion.FromToRotation(axV, Vector3.forward);
                F = head * Vector3.forward; faceUp = head * Vector3.up; faceRt = head * Vector3.right;
            }
            Vector3 fwdW = cam ? cam.transform.forward : dir;
            // Cosines of the clear cones; 4° gives about 0.9976.
            float aimAt = Mathf.Cos(AimClear * Mathf.Deg2Rad), guyAt = Mathf.Cos(GuyClear * Mathf.Deg2Rad);
            // Unit direction and distance from the viewpoint to the core, used by the character
            // clear test.
            Vector3 gTo = c - occ; float gToD = gTo.magnitude; gTo /= Mathf.Max(0.001f, gToD);
            // How far back from the snout the body is revealed; grows with age.
            float along = Mathf.Lerp(headW * 1.2f, lenTotal * s * 1.05f, GuyFx.SS(0.15f, 0.95f, Mathf.Clamp01(age / 0.7f)));
            for (int idx = 0; idx < wv.Length; idx++)
            {
                Vector3 L = vm.v[idx];
                float ra = L.z - zSnout;                            // DISTANCE ALONG THE AXIS — the tip is ZERO
                float us = ra * s;                              // scaled along-distance
                Vector3 p; Vector3 nm; float prog = 1f;
                // Mesh x and y map onto faceRt and faceUp, and mesh z runs back along −F from the
                // snout. Normals map the same way.
                if (ra <= HeadLen)                              // HEAD PART: rigid in head frame
                { p = headCenter - F * us + faceRt * L.x * s + faceUp * L.y * s; Vector3 n = vm.n[idx]; nm = faceRt * n.x + faceUp * n.y - F * n.z; }
                else                                            // BODY+TAIL: deform via spine
                { Sample(us, out Vector3 ep, out Vector3 et);
                  Vector3 t2 = -et; Vector3 uf = Vector3.ProjectOnPlane(Vector3.up, t2); if (uf.sqrMagnitude < 0.01f) uf = faceUp; uf.Normalize();
                  Vector3 rw = Vector3.Cross(uf, t2).normalized;
                  // prog is 0 at the back of the head and 1 at the tail end.
                  prog = Mathf.Clamp01((ra - HeadLen) / Mathf.Max(1f, lenTotal - HeadLen));
                  float ts = Mathf.Lerp(1f, Taper, Mathf.Pow(prog, 0.7f));
                  p = ep + rw * L.x * s * ts + uf * L.y * s * ts;
                  Vector3 n = vm.n[idx]; nm = rw * n.x + uf * n.y + et * n.z; }
                wv[idx] = p;
                Vector3 toOcc = occ - p; float dOcc = toOcc.magnitude;
                // Near 1 when the normal is perpendicular to the view line (silhouette) and near 0
                // face-on.
                float viewA = 1f - Mathf.Abs(Vector3.Dot(nm.normalized, toOcc / Mathf.Max(0.001f, dOcc)));   // grazing
                float nkR = ra <= HeadLen ? GuyFx.NearK(dOcc, Near, Far) : GuyFx.NearK(dOcc, BodyNear, BodyFar);
                // A vertex is fully shown once it is 4 world units inside the reveal edge.
                // Example: 2 units inside gives 0.5.
                float bn = Mathf.Clamp01((along - us) / 4f);    // revealed from the snout back
                // Vertices with high vm.a values are faded out through GuyFx.SS over 0.7 to 1.
                float tf = 1f - GuyFx.SS(0.7f, 1f, vm.a[idx]); // feathered tail tip
                float to = nkR * bn * tf * g * Mathf.Lerp(0.25f, 1f, gk) * keepK[idx];
                // With the sheath on, body vertices beyond the head drop to DS_NeckAlpha.
                if (FxLook.DragonSheath && ra > HeadLen) to *= FxLook.DS_NeckAlpha;   // the sheath is the body there
                if (ck > 0f && strikeAt < 0f)
                {
                    // While charging, fade what covers the crosshair or the character.
                    Vector3 toCam = -toOcc / Mathf.Max(0.001f, dOcc);
                    float bA = 1f;
                    if (Vector3.Dot(toCam, fwdW) > aimAt) bA = Mathf.Min(bA, AimClearAlpha);
                    // Only vertices nearer than the core (plus 0.3) and inside the cone toward it
                    // are capped.
                    if (dOcc < gToD + 0.3f && Vector3.Dot(toCam, gTo) > guyAt) bA = Mathf.Min(bA, GuyClearAlpha);
                    to *= Mathf.Lerp(1f, bA, ck);
                }
                // Cubing favours the silhouette strongly: viewA 0.5 gives 0.125.
                float fres = viewA * viewA * viewA;             // rim/grazing carries it
                // The body colour heats toward orange as the strike pull s1 rises. Alpha runs from
                // 55% to 100% of BodyAlpha by grazing.
                cb[idx] = new Color(Mathf.Lerp(0.5f, 1f, s1), Mathf.Lerp(0.02f, 0.55f, s1 * 0.6f), Mathf.Lerp(0.02f, 0.4f, s1 * 0.5f),
                                                 Mathf.Clamp01(BodyAlpha * (0.55f + 0.45f * fres) * to));
                // The rim alpha is grazing times RimGainD, with body vertices at 80%.
                cr[idx] = new Color(1f, Mathf.Lerp(0.32f, 0.85f, s1), Mathf.Lerp(0.18f, 0.7f, s1), Mathf.Clamp01(fres * RimGainD * to * (ra <= HeadLen ? 1f : 0.8f)));
            }
            // Both meshes take the same positions every frame; only their colours differ.
            bodyMesh.vertices = wv; bodyMesh.colors = cb;
            rimMesh.vertices = wv; rimMesh.colors = cr;
            // Must follow the vertex pass, because DragonAxis reads wv.
            DragonAxis(headCenter, F, headW, c, dir, ck, s);

            // The snout point is passed as the sheath tip, and the core as its clear point.
            SheathUpdate(headCenter, F, headW, c, dir, gk, ck, s, g, now);
            // THE EYES — additive discs placed in the head frame, faded toward the side facing away.
            if (haveEyes && g > 0.05f)
            {
                foreach (Vector3 lp in new[] { eyeL, eyeR })
                {
                    float al = lp.z - zSnout;
                    // Placed with the head vertices' mapping, so the eyes ride the rigid head.
                    Vector3 ep = headCenter - F * al * s + faceRt * lp.x * s * 1.04f + faceUp * (lp.y * s);
                    // Eyes appear once gk passes about 0.15 and are full by about 0.92. The side
                    // term goes to 0 when the eye's outward side faces away from the viewpoint by
                    // a dot of −0.3 or more.
                    float nk = Mathf.Clamp01(gk * 1.3f - 0.2f) * g * GuyFx.NearK((occ - ep).magnitude, Near, Far)
                               * Mathf.Clamp01(Vector3.Dot(faceRt * Mathf.Sign(lp.x), (occ - ep).normalized) * 2f + 0.6f);
                    {
                        // Each quad lives 1.5 frames and is replayed every frame.
                        QuadAnim.Play(GuyFx.SoftAdd, ep, ep, new Vector3(EyeSize*1.6f, EyeSize*0.5f, 1f), new Vector3(EyeSize*1.6f, EyeSize*0.5f, 1f), Quaternion.identity, true, new Color(1f, 0.96f, 0.8f, Mathf.Clamp01(nk*1.5f)), Time.deltaTime*1.5f, 0, 0);
                        QuadAnim.Play(GuyFx.SoftAdd, ep, ep, new Vector3(EyeSize*0.9f, EyeSize*0.3f, 1f), new Vector3(EyeSize*0.9f, EyeSize*0.3f, 1f), Quaternion.identity, true, new Color(1f, 1f, 1f, nk), Time.deltaTime*1.5f, 0, 0);
                        QuadAnim.Play(GuyFx.SoftAdd, ep, ep, Vector3.one*(EyeSize*3f), Vector3.one*(EyeSize*3f), Quaternion.identity, true, new Color(1f, 0.2f, 0.08f, nk*0.6f), Time.deltaTime*1.5f, 0, 0);
                    }
                }
                // The nose glow sits 4.7 units back and 2.8 down in the scaled head frame. Its
                // size is 2.2·s/Scale, so 2.2 m at s = Scale.
                Vector3 nn = headCenter - F * 4.7f * s - faceUp * 2.8f * s;   // nose glow
                float nnk = Mathf.Clamp01(gk * 1.3f - 0.3f) * g * GuyFx.NearK((occ - nn).magnitude, Near, Far) * 0.7f;
                 QuadAnim.Play(GuyFx.SoftAdd, nn, nn, Vector3.one * 2.2f * s / Scale, Vector3.one * 2.2f * s / Scale, Quaternion.identity,
                    true, new Color(1f, 0.6f, 0.35f, nnk), Time.deltaTime * 1.5f, 0, 0);
            }
            // VAPOR from the body up to the head, before the charge only.
            if (chargeAt < 0f && g >= 1f)
            {
                // 26 puffs per second; the accumulator carries fractions between frames.
                vapAcc += Time.deltaTime * 26f;
                while (vapAcc >= 1f)
                {
                    vapAcc -= 1f;
                    Vector3 bp = c + Random.insideUnitSphere * 0.6f - Vector3.up * 0.4f;
                    // The target is a random point on the segment from the back of the head to the
                    // snout.
                    Vector3 target = neck + (headCenter - neck) * Random.value;
                    GuyFx.SteamPuff(bp, (target - bp) * Random.Range(2.2f, 3.2f), Random.Range(1.0f, 1.8f), Random.Range(0.3f, 0.45f),
                        Random.value < 0.25f ? new Color(1f, 0.55f, 0.4f, 0.55f) : new Color(0.7f, 0.05f, 0.04f, 0.6f));
                }
            }
            // THE WISPS — flame flicks off the body surface.
            if (g >= 1f && burstAt < 0f)
            {
                // The rate rises 1.6× once charging.
                wispAcc += Time.deltaTime * Wisps * (chargeAt >= 0f ? 1.6f : 1f);
                while (wispAcc >= 1f)
                {
                    wispAcc -= 1f;
                    int vi = Random.Range(0, wv.Length);
                    // A masked pick still uses up its slot, so fewer wisps appear than the rate
                    // gives.
                    if (keepK[vi] < 0.5f) continue;   // not on the dropped mane plates
                    Vector3 at = wv[vi];
                    // Wisps closer to the viewpoint than Near·√2 are skipped.
                    if ((at - occ).sqrMagnitude < Near*Near*2f) continue;
                    float sz = Random.Range(1.2f, 2.2f);
                    // While charging, each wisp drifts 4–8 back along dir as well as up.
                    QuadAnim.Play(GuyFx.FireRed, at, at - (chargeAt >= 0f ? dir * Random.Range(4f, 8f) : Vector3.zero) + Vector3.up * Random.Range(0.5f, 2f),
                        new Vector3(sz * 0.6f, sz, 1f), new Vector3(sz * 0.9f, sz * 1.6f, 1f), Quaternion.Euler(0f, 0f, Random.Range(-30f, 30f)), true,
                        new Color(1f, 0.85f, 0.85f, 0.75f), Random.Range(0.3f, 0.5f), 8, 8);
                }
            }
        }
    }

    /// <summary>
    /// Night Guy's look on Guy himself, made on every peer as the state enters. Through the gather,
    /// red steam is drawn in to his body around a swelling glow; from Charge on, night flame
    /// (GuyFx.NightMat) pours back off him along the dash. Release, as the dash ends, lets out a
    /// last puff and removes it. The wreath (NightAura) and the dragon (DragonFx) are drawn beside
    /// it and outlast it into the impact.
    /// </summary>
    public sealed class NightGuyLook : MonoBehaviour
    {
        /// <summary>
        /// Emissions per second in gather and charge, and the base glow size.
        /// </summary>
        public static float GatherRate = 40f, ChargeRate = 30f, GlowSize = 3.2f;
        private CharacterBody body;
        private Vector3 dir = Vector3.forward;
        /// <summary>
        /// chargeAt is negative until Charge; acc holds the fractional emission count.
        /// </summary>
        private float born, chargeAt = -1f, acc;
        private bool released;

        public static NightGuyLook Make(CharacterBody b)
        {
            // A missing body returns null before anything is made.
            if (!b) return null;
            // The gather's gameplay follows this call, so a failure is logged and gives no look.
            try
            {
                var go = new GameObject("MightGuyNightLook");
                var n = go.AddComponent<NightGuyLook>();
                n.body = b; n.born = Time.time;
                // The first heading is the body's forward, used until Charge supplies a direction.
                Vector3 f = b.transform.forward;
                n.dir = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                go.transform.position = b.corePosition;
                return n;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("MIGHTGUY_NIGHTGUY look " + e.Message); return null; }
        }

        /// <summary>
        /// The dash started: the flame pours back along d, opened by a ring of steam.
        /// </summary>
        public void Charge(Vector3 d)
        {
            // Only the first call starts the charge and its ring of 12 puffs at speed 6.
            if (chargeAt >= 0f) return;
            chargeAt = Time.time;
            // A near-zero direction keeps the previous heading.
            if (d.sqrMagnitude > 0.01f) dir = d.normalized;
            try { Puff(12, 6f); }
            catch (System.Exception e) { Plugin.Log.LogWarning("MIGHTGUY_NIGHTGUY look " + e.Message); }
        }

        /// <summary>
        /// The dash is over: a last puff, and the look goes. Repeat calls do nothing.
        /// </summary>
        public void Release()
        {
            if (released) return;
            // The flag is set before the puff, and the object is destroyed even if the puff
            // throws.
            released = true;
            try { if (body) Puff(8, 3f); }
            catch (System.Exception e) { Plugin.Log.LogWarning("MIGHTGUY_NIGHTGUY look " + e.Message); }
            Destroy(gameObject);
        }

        /// <summary>
        /// n puffs of red steam thrown out from his core at the given speed.
        /// </summary>
        void Puff(int n, float speed)
        {
            // The steam colour comes from the Eighth form's colour, with its alpha replaced.
            var c = GuyFx.FormColor(GuyForm.Eighth);
            Vector3 core = body.corePosition;
            for (int i = 0; i < n; i++)
            {
                // Each puff starts 0.4 out along its own direction of travel.
                Vector3 d = UnityEngine.Random.onUnitSphere;
                GuyFx.SteamPuff(core + d * 0.4f, d * speed, UnityEngine.Random.Range(0.9f, 1.5f), 0.5f, new Color(c.r, c.g, c.b, 0.5f));
            }
        }

        void LateUpdate()
        {
            if (!body) { Destroy(gameObject); return; }
            float age = Time.time - born;
            // Backstop: the state runs at most 2.75 s, so a look never released goes by 4 s.
            if (age > 4f) { Destroy(gameObject); return; }
            Vector3 core = body.corePosition;
            // The object follows the core every frame.
            transform.position = core;
            var c = GuyFx.FormColor(GuyForm.Eighth);
            bool charging = chargeAt >= 0f;
            // Collects fractional emissions frame to frame, as the form aura does.
            acc += Time.deltaTime * (charging ? ChargeRate : GatherRate);
            // Example: 40 per second at 60 fps adds 0.67 per frame, so puffs come on alternate
            // frames and the remainder carries over.
            while (acc >= 1f)
            {
                acc -= 1f;
                if (!charging)
                {
                    // drawn in: a puff 1.6-2.6 m out, travelling to his core within its life
                    Vector3 off = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.6f, 2.6f);
                    // The velocity is 2.2 times the offset, so at constant speed the core is about
                    // 0.45 s away, under the shortest 0.5 s life.
                    GuyFx.SteamPuff(core + off, -off * 2.2f, UnityEngine.Random.Range(0.5f, 0.9f), 0.4f, new Color(c.r, c.g, c.b, 0.45f));
                }
                else
                {
                    // poured back: a flame from beside his body to 2.5-4 m behind it
                    Vector3 side = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, dir) * 0.6f;
                    Vector3 p = core + side;
                    float sz = UnityEngine.Random.Range(1.2f, 2f);
                    // Each flame moves from beside his body to 2.5–4 m behind it over 0.25 s.
                    QuadAnim.Play(GuyFx.NightMat, p, p - dir * UnityEngine.Random.Range(2.5f, 4f) + side,
                        new Vector3(sz * 0.6f, sz, 1f), new Vector3(sz, sz * 1.4f, 1f),
                        Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-30f, 30f)), true, new Color(c.r, c.g, c.b, 0.8f), 0.25f);
                }
            }
            // The glow on his core swells through the 0.75 s gather and stays full through the
            // charge, with a quick flicker. It lives one and a half frames and is drawn again
            // each frame.
            float k = charging ? 1f : Mathf.Clamp01(age / 0.75f);
            // The size runs from 60% to 100% of GlowSize. Example: at age 0.375 s, k is 0.5,
            // giving 0.8·3.2 = 2.56.
            float g = GlowSize * (0.6f + 0.4f * k);
            // The flicker scales the alpha between 70% and 100% of 0.35·k.
            QuadAnim.Play(GuyFx.SoftAdd, core, core, Vector3.one * g, Vector3.one * g, Quaternion.identity, true,
                new Color(c.r, c.g, c.b, 0.35f * k * (0.85f + 0.15f * Mathf.Sin(age * 30f))), Time.deltaTime * 1.5f);
        }
    }
}
