using System;
using R2API;
using RoR2;
using RoR2.Skills;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod {
// ===================================================================
// NIGHT GUY — THE TIGER (ferocious front / blue-gray night stripes
// from gap geometry / eyes)
// ===================================================================
public sealed class TigerFx : MonoBehaviour {
    public static float StripeAlpha=1f;
    public static float PointBeat=0.1f;
    public static float Scale=1.8f, RimPow=2.6f, BodyAlpha=0.8f, BodyRim=0.2f;
    public static float RimGain=0.8f,TearTo=0.78f,Ahead=4f;
    public static float NormalSign=-1f, ShadeK=0.35f, Ribbons=0f;
    public static float GapAlpha=0.75f;
    public static float NearFade=4f,FarFade=10f,RibbonNear=9f, TearFrom=0.38f; public static float HeadYaw=0f,HeadPitch=0f,HeadRoll=0f; public static float EyeSize=0.8f;
    public static bool Trail=true;
    VolMesh vm, gm;
    Mesh rimMesh, bodyMesh, gapMesh, stripeMesh, shadeMesh;
    Vector3[] wv, gwv;
    Color[] crim, cbody, cgap, cstripe, cshade;
    public static bool AxisLog=false, AxisFix=true;
    static bool stripeFine;
    static float[] stripeK;
    MeshRenderer rr, br, gr, sr, hr;
    Vector3 dir; float born, ribAcc; EntryRibbon trail; bool collapsing; bool logged;
    Vector3 collapseAt;
    public static bool FineStripes=true;         // finer, more tigerish stripes (the Pass08 look)
    public static float TrailLife=0.42f, TrailW0=1.2f, TrailW1=2.2f, TrailW2=0.8f, TrailAlpha=0.4f;
    public static float TrailBack=3.2f, TrailTiles=1.2f;
    Vector3 axisLocal; Vector3 lastPos; bool axisInit, havePos;
    float axisMax, axisMaxMesh, axisLogT, axisSum; int axisN;
    Vector3 eyeL, eyeR; public static float FaceY=0.05f, FaceZ=1.45f; [NonSerialized] public Vector3 FaceFwd; [NonSerialized] public Vector3 FacePos; [NonSerialized] public float FaceScale; bool haveEyes;
    public static Color ShadeTint=new Color(0.04f,0.05f,0.1f,1), StripeTint=new Color(0.03f,0.04f,0.08f,1);
    public static bool Shape=true; public static float EarPoint=0.45f, EarTaper=0.65f, RuffOut=0.22f;
    static Vector2[] stripeUV;
    // zoomies: wind-streak vapor sheath
    VaporSheath sheath; float headR0; static int[] revT;

    public static TigerFx Begin(Transform parent, Vector3 dir) {
        var vm = VolMesh.Load("tiger3d.json"); if (vm == null) return null;
        var go = new GameObject("MightGuyTiger3D"); go.transform.SetParent(parent, false);
        var f = go.AddComponent<TigerFx>();
        f.vm=vm; f.gm=VolMesh.Load("tiger3d_gaps.json"); f.dir = dir.normalized; f.born = Time.time;
        // This reshapes the loaded mesh's vertices in place, once per VolMesh. It runs before the
        // stripe and UV tables below, so those are built from the shaped head.
        if (Shape && !vm.shaped) { vm.shaped = true; ShapeTiger(vm); }
        int n = vm.v.Length;
        f.rimMesh = vm.Instance("TigerRim"); f.bodyMesh = vm.Instance("TigerBody");
        f.shadeMesh = vm.Instance("TigerShade"); f.stripeMesh = vm.Instance("TigerStripes");
        f.wv = new Vector3[n]; f.crim = new Color[n]; f.cbody = new Color[n]; f.cshade = new Color[n]; f.cstripe = new Color[n];
        // This is shared by every instance and rebuilt only when the vertex count changes. U = 0.5
        // + |atan2(x,y)|/2π, so left and right mirror onto 0.5..1. V is z normalised over the mesh
        // length, with the 0.001 floor guarding a flat mesh.
        if (stripeUV == null || stripeUV.Length != n) {
            stripeUV = new Vector2[n];
            float mn = float.MaxValue, mx = float.MinValue;
            foreach (var p in vm.v) { mn = Mathf.Min(mn, p.z); mx = Mathf.Max(mx, p.z); }
            for (int i = 0; i < n; i++) { var p = vm.v[i];
                stripeUV[i] = new Vector2(0.5f + Mathf.Abs(Mathf.Atan2(p.x, p.y)) / (2f * Mathf.PI), (p.z - mn) / Mathf.Max(0.001f, (mx - mn))); }
        }
        f.stripeMesh.uv = stripeUV;
        // This is a static per-vertex stripe weight. It is recomputed when the vertex count or FineStripes
        // changes.
        if (stripeK == null || stripeK.Length != n || stripeFine != FineStripes) {
            stripeFine = FineStripes;
            stripeK = new float[n];
            var _ = GuyFx.StripeTex;
            int tot = 0;
            for (int i = 0; i < n; i++) { var p = vm.v[i];
                // wrapped band (runs up the back, over the neck, down the face)
                float bw = (p.z + 3.2f + 0.18f*Mathf.Sin(p.x*2.6f) + 0.25f*Mathf.Abs(p.x)) / 0.62f;
                // The band repeats every 0.62 in z. At x=0, z=0: 3.2/0.62 = 5.16, so bw = 0.16 and
                // the vertex sits inside a band.
                bw -= Mathf.Floor(bw);
                // With FineStripes, the band ramps up over bw 0..0.08, holds to 0.42 and fades by 0.50,
                // covering about 80% of each period.
                float bd = FineStripes ? Mathf.SmoothStep(0,1,Mathf.Clamp01(bw/0.08f)) * (1-Mathf.SmoothStep(0,1,Mathf.Clamp01((bw-0.42f)/0.08f))) : Mathf.SmoothStep(0,1,Mathf.Clamp01(bw/0.10f)) * (1-Mathf.SmoothStep(0,1,Mathf.Clamp01((bw-0.32f)/0.10f)));
                // fade the band on the belly/chin so it doesn't run under the jaw and neck
                float up = Mathf.Clamp01((p.y + 0.35f - Mathf.Abs(p.x)*0.35f) / 0.5f);
                stripeK[i] = (p.z < 0.75f && p.z > -3.4f) ? bd * up : 0;
                float t = Mathf.Atan2(p.x, p.y+0.2f)*Mathf.Rad2Deg + 9f*Mathf.Sin(p.z*2.4f);
                // Angular stripes repeat every 23°. With FineStripes, weight is full within about 4.4° of
                // the 11.5° centre and zero beyond 8°.
                float tm = Mathf.Abs(t) % 23f;
                float tiger = FineStripes ? ((Mathf.Abs(t) > 9 && Mathf.Abs(t) < 150 && p.z < 0.35f && p.z > -3.2f) ? Mathf.Clamp01((1-Mathf.Abs(tm-11.5f)/8f)*2.2f) : 0)
                                 : ((Mathf.Abs(t) > 9 && Mathf.Abs(t) < 125 && p.z < 0.35f && p.z > -2.6f) ? Mathf.Clamp01((1-Mathf.Abs(tm-11.5f)/5.5f)*1.6f) : 0);
                stripeK[i] = Mathf.Max(stripeK[i], Mathf.SmoothStep(0,1,tiger));
                // eyebrow-ish stripe toward the outer cheeks — front view reads O-O
                if (p.y > 0.8f && Mathf.Abs(p.x) > 0.58f && p.z > -0.8f && p.z < 0.5f) stripeK[i] = Mathf.Max(stripeK[i], Mathf.Clamp01((p.y - 0.8f)/0.10f));
                if (stripeK[i] > 0.3f) tot++; }
            Plugin.Log.LogInfo("MIGHTGUY_TIGER stripes on " + tot + "/" + n + " verts"); }
        if (revT == null || revT.Length != vm.t.Length) {
            revT = new int[vm.t.Length];
            // Flip each triangle's winding by swapping its second and third index. The result is
            // cached statically and rebuilt only when the triangle count changes; the gap mesh
            // keeps its loaded winding.
            for (int i = 0; i < vm.t.Length; i+=3) { revT[i]=vm.t[i]; revT[i+1]=vm.t[i+2]; revT[i+2]=vm.t[i+1]; }
        }
        foreach (var m in new Mesh[]{f.rimMesh,f.bodyMesh,f.shadeMesh,f.stripeMesh}) m.triangles=revT;
        f.br = GuyFx.VolPart(null, f.bodyMesh, GuyFx.VolBody, "tigerBody");
        f.hr = GuyFx.VolPart(null, f.shadeMesh, GuyFx.VolShade, "tigerShade");
        f.sr = GuyFx.VolPart(null, f.stripeMesh, GuyFx.VolStripe, "tigerStripes");
        f.rr = GuyFx.VolPart(null, f.rimMesh, GuyFx.VolRim, "tigerRim");
        if (f.gm != null) {
            // two eye points: mean of verts on left vs right half of the head (marker quads at left/right eyes)
            Vector3 el=Vector3.zero, er=Vector3.zero; int nl=0, nr=0;
            // Only upper verts count, split by the sign of x. Each centroid is then nudged 0.06
            // outward, and no eyes are drawn unless both sides have verts.
            foreach (var p in f.gm.v) if (p.y > 0) { if (p.x < 0) { el += p; nl++; } else { er += p; nr++; } }
            if (nl > 0 && nr > 0) { f.eyeL = el/nl + new Vector3(-0.06f,0,0); f.eyeR = er/nr + new Vector3(0.06f,0,0); f.haveEyes = true;
                Plugin.Log.LogInfo("MIGHTGUY_TIGER eyes L=" + f.eyeL.ToString("0.00") + " R=" + f.eyeR.ToString("0.00")); }
        }
        if (f.gm != null) { f.gapMesh = f.gm.Instance("TigerGaps"); f.gwv = new Vector3[f.gm.v.Length]; f.cgap = new Color[f.gm.v.Length];
            f.gr = GuyFx.VolPart(null, f.gapMesh, GuyFx.VolGap, "tigerGaps"); }
        // stripes and gaps share the stripe tint; the shade layer gets the shade tint
        var sprop = new MaterialPropertyBlock(); sprop.SetColor("_TintColor", StripeTint);
        f.sr.SetPropertyBlock(sprop); if (f.gr) f.gr.SetPropertyBlock(sprop);
        var hprop = new MaterialPropertyBlock(); hprop.SetColor("_TintColor", ShadeTint);
        f.hr.SetPropertyBlock(hprop);
        var brp = new MaterialPropertyBlock(); brp.SetColor("_TintColor", new Color(0.94f,0.97f,1f,1f));   // body-brighten
        f.br.SetPropertyBlock(brp);
        if (FxLook.TigerSheath) f.MakeSheath();
        // Run one update now so the meshes have world vertices and colours before the first
        // render.
        f.LateUpdate();
        return f; }

    /// <summary>
    /// The part renderers were made with no parent, so they must be destroyed explicitly. A
    /// collapsing sheath is left to finish its own collapse.
    /// </summary>
    void OnDestroy() {
        if (trail) trail.End();
        if (sheath && !collapsing) sheath.Kill();
        foreach (var m in new MeshRenderer[]{rr,br,gr,sr,hr}) if (m) UnityEngine.Object.Destroy(m.gameObject);
        foreach (var m in new Mesh[]{rimMesh,bodyMesh,gapMesh,stripeMesh,shadeMesh}) if (m) UnityEngine.Object.Destroy(m); }

    /// <summary>
    /// Repeat calls are ignored, so the collapse start time and target are never reset.
    /// </summary>
    public void Collapse(Vector3 p) { if (collapsing) return; collapsing = true; colT = Time.time; collapseAt = p;
        if (trail) trail.End();
        // With defaults, the sheath collapses over 0.12 + 0.1*0.5 = 0.17 s.
        if (sheath) sheath.Collapse(p, 0.12f + PointBeat * 0.5f, SheathFray);
        // The clamp keeps Asin defined if dir.y drifts past ±1 by rounding.
        Plugin.Log.LogInfo("MIGHTGUY_AXIS hirudora end flightPitch=" + (Mathf.Asin(Mathf.Clamp(dir.y,-1,1)) * Mathf.Rad2Deg).ToString("0.0")
            + " snoutVsFlight max=" + axisMax.ToString("0.00") + " mean=" + (axisSum / Mathf.Max(1, axisN)).ToString("0.00")
            + " meshAxisVsFlight max=" + axisMaxMesh.ToString("0.00") + " deg samples=" + axisN); }

    void InitAxis() {
        axisInit = true; float zMax = float.MinValue;
        foreach (var p in vm.v) zMax = Mathf.Max(zMax, p.z);
        Vector3 nose = Vector3.zero, ring = Vector3.zero; int nn = 0, nr = 0;
        // The nose is the verts within 0.35 of the front; the ring is a slice 1.2 to 2 units
        // behind it. The snout axis is nose centroid minus ring centroid, falling back to +z if
        // either set is empty.
        foreach (var p in vm.v) if (p.z > zMax - 0.35f) { nose += p; nn++; } else if (p.z > zMax - 2f && p.z < zMax - 1.2f) { ring += p; nr++; }
        axisLocal = (nn > 0 && nr > 0) ? (nose / nn - ring / nr).normalized : Vector3.forward;
        Plugin.Log.LogInfo("MIGHTGUY_AXIS tiger mesh snout axis (local) " + axisLocal.ToString("0.000") + " nose verts " + nn + " ring verts " + nr); }
    float colT = -1f;

    // ---------------- zoomies sheath (wind streaks) ----------------
    void MakeSheath() {
        var b = vm.bounds; var e = b.extents;
        headR0 = Mathf.Max(e.x, e.y);                      // cross-section is the head; it spans the whole length
        sheath = VaporSheath.Make("MightGuyTigerSheath");
        sheath.Tag = "hirudora";
        // core -> body -> outer; sizes vs head-R jump against the close flight camera, not the mesh
        sheath.Add(GuyFx.MVapA, new Color(0.93f,0.96f,1f,1), 1.0f, 1.0f, FxLook.TS_AWhite, 0f,    0.25f, 0.22f, 0f, 1.8f, 0f);  // inner
        sheath.Add(GuyFx.MVapA, new Color(0.97f,0.99f,1f,1), 1.16f, 0.78f, FxLook.TS_AWhite2, 0f, 0.12f, 0.32f, 2.1f, 2.5f, 0.3f); // outer
        sheath.Add(GuyFx.MVapAdd, new Color(0.55f,0.8f,1f,1), 1.05f, 0.9f, FxLook.TS_ABlue, 3f, 0f, 0.24f, 1.0f, 2.1f, 0f);
        sheath.StreamMat = GuyFx.MAir; sheath.StreamColor = new Color(0.92f,0.97f,1f,1);
        Plugin.Log.LogInfo("MIGHTGUY_P9 tiger sheath headR0=" + headR0.ToString("0.00") + " bounds c=" + b.center.ToString("0.00") + " e=" + e.ToString("0.00")); }

    void SheathUpdate(Vector3 pos, float s, float grow) {
        if (!sheath) return;
        float headR = headR0 * s;
        var b = vm.bounds;
        sheath.Anchor = pos + dir * ((b.center.z + b.extents.z * FxLook.TS_FrontAt) * s);
        sheath.Axis = dir;
        sheath.R0 = headR * FxLook.TS_R0; sheath.R1 = headR * FxLook.TS_R1; sheath.R2 = headR * FxLook.TS_R2;
        sheath.Swell = FxLook.TS_Swell; sheath.Length = FxLook.TS_Len; sheath.FrontFade = FxLook.TS_Front; sheath.TailFrom = FxLook.TS_Tail;
        sheath.Undulate = FxLook.TS_Und; sheath.NearA = FxLook.TS_NearA; sheath.NearB = FxLook.TS_NearB;
        sheath.HasClear = true; sheath.ClearAt = pos; sheath.ClearRadius = headR * FxLook.TS_Clear; sheath.ClearAlpha = FxLook.TS_ClearA;
        // grow is the entry beat p, so the sheath length starts at 25% and its alpha starts at 0.
        sheath.LenMul = Mathf.Lerp(0.25f, 1f, grow); sheath.AlphaMul = grow;
        sheath.Streams = Mathf.RoundToInt(FxLook.TS_Streams); sheath.StreamW = FxLook.TS_StreamW; sheath.StreamLife = FxLook.TS_StreamLife; sheath.StreamU = 0.1f; sheath.StreamOut = 1.02f;
        // Layer indices follow the Add order in MakeSheath: inner white, outer white, blue.
        if (sheath.layers.Count >= 3) {
            sheath.layers[0].alpha = FxLook.TS_AWhite; sheath.layers[1].alpha = FxLook.TS_AWhite2; sheath.layers[2].alpha = FxLook.TS_ABlue;
            foreach (var ly in sheath.layers) ly.gap = FxLook.TS_Gap; } }

    void SheathFray(VaporSheath sh) {
        int n = Mathf.RoundToInt(FxLook.TS_Fray);
        var fwd = dir;
        // Puffs spread over 90% of the sheath, with forward speed falling to 55% toward u=0.9.
        // Every third puff is blue.
        for (int i = 0; i < n; i++) { float u = UnityEngine.Random.Range(0f, 0.9f);
            var o = sh.RingCentre(u); float r = sh.RingRadius(u); var ax = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, fwd).normalized;
            GuyFx.SteamPuff(o + ax * r * UnityEngine.Random.Range(0.5f, 1f), fwd * UnityEngine.Random.Range(14f, 34f) * (1f - u * 0.5f) + ax * UnityEngine.Random.Range(5f, 12f),
                UnityEngine.Random.Range(2.6f, 4.6f), UnityEngine.Random.Range(0.55f, 0.9f), (i % 3 == 0) ? new Color(0.7f, 0.86f, 1f, 0.5f) : new Color(0.95f, 0.97f, 1f, 0.55f)); } }

    static void ShapeTiger(VolMesh vm) {
        // TIGER EARS: lift both upper temple regions into true upright wedges.
        // Keep the lateral offset (front-view X spread), but force-taper inward.
        float yMax = float.MinValue, xMax = 0;
        // yMax here holds the largest y, which is the top of the head.
        foreach (var p in vm.v) { yMax = Mathf.Max(yMax, p.y); xMax = Mathf.Max(xMax, Mathf.Abs(p.x)); }
        for (int side = -1; side <= 1; side += 2) {
            // ear base: where the vertical face meets the top of the head (y~0.7, |x|~0.47, front-ish)
            Vector3 baseC = Vector3.zero; int nb = 0;
            for (int i = 0; i < vm.v.Length; i++) { var p = vm.v[i];
                if (p.y > 0.7f && p.x*side > 0.45f && p.z > -0.9f && p.z < 0.6f) { baseC += p; nb++; } }
            if (nb == 0) continue;
            baseC /= nb;

            float yStart = 0.7f;           // where the ear starts growing
            // The 0.01 floor keeps the division below from reaching zero.
            float yTip = Mathf.Max(yMax, yStart+0.01f); // tallest point of the head
            for (int i = 0; i < vm.v.Length; i++) { var p = vm.v[i];
                if (p.y > yStart && p.x*side > 0.45f && p.z > -0.9f && p.z < 0.6f) {
                    float t = Mathf.Clamp01((p.y - yStart) / (yTip - yStart));
                    p.x = Mathf.Lerp(p.x, baseC.x, t * EarTaper);
                    p.z = Mathf.Lerp(p.z, baseC.z, t * EarTaper);
                    // The lift grows with t²; the topmost verts rise by EarPoint (0.45) and are
                    // pulled 65% toward the base centroid.
                    p.y += (t*t) * EarPoint;
                    vm.v[i] = p; } }
        }
        // body ruffle: wild loose fur dangling off the flanks — outward displacement, noisy per-vertex.
        for (int i = 0; i < vm.v.Length; i++) { var p = vm.v[i];
            float r = Mathf.Abs(p.x);
            // Only the outer 28% of the half-width, within a band of y and z, is ruffled.
            if (r < 0.72f*xMax || p.y > 0.25f || p.y < -0.7f || p.z < -1.2f || p.z > 0.9f) continue;
            // This is positional pseudo-noise in 0..1, so the ruffle is identical on every load.
            float n = Mathf.Repeat(p.y*6f + p.z*3f, 1f);
            float fl = Mathf.Clamp01((r - 0.72f*xMax) / (0.28f*xMax));
            p.x += Mathf.Sign(p.x) * RuffOut * fl * (0.4f + n);
            p.y -= (0.08f * fl) * n;
            vm.v[i] = p; } }

    void LateUpdate() {
        if (vm == null) return;
        float t = Time.time - born;
        // Without a camera, a viewpoint 20 units behind along the flight path stands in.
        var cam = Fx.Cam(); var cp = cam ? cam.transform.position : transform.position - dir * 20f;
        var cf = cam ? cam.transform.forward : dir; var cr = cam ? cam.transform.right : Vector3.Cross(Vector3.up, dir);
        // beat: instant appear at the point, quick growth from 55% to base size with a slight pulse
        float p = Mathf.Clamp01(t / 0.16f); p = 1f - (1f - p) * (1f - p);
        float size = Scale * (0.55f + 0.45f * p) * (1f + 0.03f * Mathf.Sin(t * 11f));
        float ghostA = 1f; Vector3 centre = transform.position + dir * Ahead * p;
        // Over 0.12 s, size shrinks quadratically to 6% and slides to the impact point. ghostA
        // rises to 1.6 to brighten alpha before the clamps.
        if (collapsing) { float c = Mathf.Clamp01((Time.time - colT)/0.12f); size *= Mathf.Lerp(1f, 0.06f, c*c); centre = Vector3.Lerp(centre, collapseAt, c); ghostA = 1f + c*0.6f;
            // Once done, this only hides the renderers and disables updates; the object itself is
            // not destroyed here.
            if (c >= 1f) { foreach (var mr in new MeshRenderer[]{rr,br,gr,sr,hr}) if (mr) mr.enabled=false; enabled = false; return; } }
        if (!axisInit) InitAxis();
        // Near-vertical flight would leave LookRotation with an up vector parallel to dir, so
        // forward becomes the reference instead.
        bool vert = Mathf.Abs(dir.y) > 0.97f; var upRef = vert ? Vector3.forward : Vector3.up;
        // dir = flight path. Base aligns +z to dir.
        // AxisFix pins the mesh's own snout axis onto the flight direction; HeadYaw/HeadPitch/HeadRoll add a bias.
        var rot = Quaternion.LookRotation(Quaternion.AngleAxis(HeadYaw, upRef) * dir, upRef) * Quaternion.Euler(HeadPitch, 0, HeadRoll);
        // Right-multiplying applies the correction in mesh-local space first, turning the measured
        // snout axis onto +z before the flight rotation.
        if (AxisFix) rot = rot * Quaternion.FromToRotation(axisLocal, Vector3.forward);
        Matrix4x4 m = Matrix4x4.TRS(centre, rot, Vector3.one * size);
        FaceFwd = rot * Vector3.forward;
        FacePos = m.MultiplyPoint3x4(new Vector3(0, FaceY, FaceZ));
        FaceScale = size;
        if (!axisInit) InitAxis();
        if (havePos && !collapsing) { Vector3 mv = centre - lastPos; if (mv.sqrMagnitude > 1e-6f) { float ax=Vector3.Angle(rot*Vector3.forward, mv), am=Vector3.Angle(rot*axisLocal, mv);
            axisMax=Mathf.Max(axisMax,ax); axisMaxMesh=Mathf.Max(axisMaxMesh,am); axisSum+=ax; axisN++;
            if (AxisLog && Time.time - axisLogT > 0.05f) { axisLogT=Time.time; Plugin.Log.LogInfo("MIGHTGUY_AXIS hirudora t="+t.ToString("0.00")+" snoutVsFlight="+ax.ToString("0.00")+" meshAxisVsFlight="+am.ToString("0.00")+" snoutVsDir="+Vector3.Angle(rot*Vector3.forward,dir).ToString("0.00")); } } }
        lastPos = centre; havePos = true;
        if (!collapsing) SheathUpdate(centre, size, p);
        // pass 8: a long straight entry-style streamer FROM the tail end, blending with the body; ends at collapse
        if (Trail && !collapsing && cam) {
            if (!trail) { trail = EntryRibbon.Make(GuyFx.MAir, new Color(0.92f,0.97f,1f,1));
                trail.life=TrailLife; trail.wHead=TrailW0; trail.wMid=TrailW1; trail.wTail=TrailW2; trail.alpha=TrailAlpha;
                trail.tiles=TrailTiles; trail.nearSize=6f; }
            // The feed point trails TrailBack behind the centre, scaled with growth: 3.2 units at
            // full size.
            trail.Feed(centre - dir * TrailBack * size/Scale);
        }
        // edgeF is 0 when the snout points exactly along the camera's view and reaches 1 once the
        // dot falls to 0.75.
        float edgeF = Mathf.Clamp01((1f - Vector3.Dot(cf, (rot*Vector3.forward))) * 4f);
        Vector3 lightDir = (Vector3.up*0.55f + cr*0.85f).normalized; float o = Time.time * 7f;
        for (int i = 0; i < wv.Length; i++) {
            Vector3 wp = m.MultiplyPoint3x4(vm.v[i]); wv[i] = wp;
            Vector3 nw = rot * vm.n[i] * NormalSign;
            // The 0.001 floor avoids dividing by zero when a vertex sits on the camera.
            Vector3 toC = cp - wp; float dist = toC.magnitude, cd = Vector3.Dot(nw, toC / Mathf.Max(0.001f, dist));
            float rim = Mathf.Pow(1 - Mathf.Abs(cd), RimPow);
            // facing is 0 for cd ≤ -0.07 and 1 for cd ≥ 0.13, so back faces drop out.
            float facing = Mathf.Clamp01(cd * 5f + 0.35f);
            float aa = vm.a[i];                         // 0 black, 1 white, mid stripe bits
            float near = GuyFx.NearK(dist, NearFade, FarFade);
            // base fade band 0.38..0.78: aa~=0.52 (top-face core) must be fully visible
            float tear = GuyFx.SS(TearFrom, TearTo, aa);
            // This is a stable per-vertex hash in [0,1) that offsets each vertex's flicker phase.
            float hs = Mathf.Sin(i * 12.9898f) * 43758.5453f; hs -= Mathf.Floor(hs);
            // Verts with tear=1 vanish entirely, while tear=0 stays steady at 1.
            float flick = (1f - tear) * (1f - tear * 0.6f * (0.5f + 0.5f * Mathf.Sin(hs * 40f + o)));
            // Shade builds on the side away from the light, reaching ShadeK when lit ≤ -0.5.
            float lit = Vector3.Dot(nw, lightDir); float shade = ShadeK * Mathf.Clamp01((0.5f - lit) / 1.0f);
            crim[i] = new Color(1,1,1, Mathf.Clamp01(rim * RimGain * flick * near * ghostA * facing));   // flickering rim: tiger spit body
            // body, with rim lift on the silhouette
            cbody[i] = new Color(1,1,1, Mathf.Clamp01((BodyAlpha + BodyRim * rim) * flick * near * ghostA * facing));
            // stripes bridge (max) the shade so dark fur still reads as tiger body
            var fs = StripeAlpha * stripeK[i] * (1 - GuyFx.SS(0.78f, 0.97f, aa));         // stripes stop where the jaw splits off
            cshade[i] = new Color(1,1,1, Mathf.Clamp01(Mathf.Max(shade * flick, fs) * near * facing * (collapsing ? 0f : 1f)));
            // stripe layer stays fully transparent; the shade layer carries the stripes
            cstripe[i] = new Color(1,1,1, 0f * Mathf.Clamp01(StripeAlpha * (1 - GuyFx.SS(0.78f, 0.97f, aa)) * near * (collapsing ? 0f : 1f))); }
        // One-off diagnostics after 0.25 s.
        if (t > 0.25f && !logged) { logged = true; int ns = 0, nb2 = 0, nss = 0; float fsum=0, nsum=0;
            for (int i=0;i<wv.Length;i++) { if (cshade[i].a>0.3f) ns++; if (cbody[i].a>0.3f) nb2++; if (stripeK[i]>0.5f) { nss++; var nw=rot*vm.n[i]*NormalSign; var tc=(cp-wv[i]).normalized; fsum+=Mathf.Clamp01(Vector3.Dot(nw,tc)*5+0.35f); nsum+=GuyFx.NearK((cp-wv[i]).magnitude,NearFade,FarFade);} }
            Plugin.Log.LogInfo("MIGHTGUY_TIGER t.25 shade>.3 "+ns+" body>.3 "+nb2+" of "+wv.Length+" stripeVerts "+nss+" meanFacing "+(fsum/Mathf.Max(1,nss)).ToString("0.00")+" meanNear "+(nsum/Mathf.Max(1,nss)).ToString("0.00")+" StripeAlpha "+StripeAlpha+" ShadeK "+ShadeK+" hr "+(hr?(hr.enabled+"/"+hr.sharedMaterial.renderQueue):"null")); }
        // All four layers share one world-vertex array and differ only in colour alpha.
        rimMesh.vertices = wv; rimMesh.colors = crim;
        bodyMesh.vertices = wv; bodyMesh.colors = cbody;     // solid ink body
        shadeMesh.vertices = wv; shadeMesh.colors = cshade;
        stripeMesh.vertices = wv; stripeMesh.colors = cstripe;
        // eyes: two bright markers near the head front
        if (haveEyes && !collapsing && cam) { float eyeSz = EyeSize * size/Scale;
            foreach (var e in new[] { eyeL, eyeR }) { var wp = m.MultiplyPoint3x4(e); Vector3 toC = cp - wp;
                // With FineStripes, the eye's side must face the camera (dot > 0.083) before it shows.
                // Multiplying by p fades the eyes in with growth.
                float faceV = Mathf.Clamp01(Vector3.Dot((rot * new Vector3(Mathf.Sign(e.x), 0, 0)), toC.normalized)*3f + (FineStripes ? -0.25f : 0.2f)) * GuyFx.NearK(toC.magnitude,NearFade,FarFade) * p;
                if (faceV <= 0.02f) continue;
                float o2 = (faceV * 1.6f);   // night eyes: bright blue streak-slits
                QuadAnim.Play(Fx.AlphaSoft, wp, wp, new Vector3(eyeSz*2.4f, eyeSz*1.3f, 1), new Vector3(eyeSz*2.4f, eyeSz*1.3f, 1), Quaternion.identity, true, new Color(0.03f,0.05f,0.1f, Mathf.Clamp01(o2)), Time.deltaTime*1.5f, 0, 0);
                QuadAnim.Play(GuyFx.SoftAdd, wp, wp, new Vector3(eyeSz*1.1f, eyeSz*0.55f, 1), new Vector3(eyeSz*1.1f, eyeSz*0.55f, 1), Quaternion.identity, true, new Color(0.35f,0.75f,1,faceV), Time.deltaTime*1.5f, 0, 0); } }
        // gap band: transparent spots/eyes/nose through the dark cloth
        if (gm != null && gapMesh) { for (int i = 0; i < gwv.Length; i++) { Vector3 wp = m.MultiplyPoint3x4(gm.v[i]); gwv[i] = wp;
                float near = GuyFx.NearK((cp - wp).magnitude, NearFade, FarFade);
                // lower gaps always show; the rest fade out when facing away from the camera
                float dirk = gm.v[i].y < -0.2f ? 1f : (gm.n != null && gm.n.Length > i) ? Mathf.Clamp01(Vector3.Dot(rot*gm.n[i]*NormalSign, (cp-wp).normalized)*5+0.35f) : 1f;
                cgap[i] = new Color(1,1,1, GapAlpha * edgeF * near * dirk * (collapsing?0:1)); }
            gapMesh.vertices = gwv; gapMesh.colors = cgap; }
        // night ribbons: shadow strokes around the body; some with a slight blue tint
        if (!collapsing) { ribAcc += Time.deltaTime * Ribbons; while (ribAcc >= 1f) { ribAcc -= 1f;
            // mostly body-adjacent inked shadows (not long tails) + under-belly flanks
            int bi = UnityEngine.Random.Range(0, wv.Length);
            // After 8 tries, the last pick is used even if its value falls outside 0.45..0.95.
            for (int tries = 0; tries < 8 && (vm.a[bi] < 0.45f || vm.a[bi] > 0.95f); tries++) bi = UnityEngine.Random.Range(0, wv.Length);
            // A skipped stroke still consumes its count.
            var wpk = wv[bi]; if ((wpk - cp).sqrMagnitude < RibbonNear*RibbonNear) continue;
            var ax = Vector3.ProjectOnPlane(wpk - centre, dir); ax = ax.sqrMagnitude > 0.01f ? ax.normalized : Vector3.up;
            if (ax.y > 0.45f) continue;
            float len = UnityEngine.Random.Range(1.4f, 3.2f) * size/Scale;
            GuyFx.Stroke(wpk, (-dir*0.7f + ax*0.7f).normalized, len, UnityEngine.Random.Range(0.08f, 0.16f), vm.a[bi] < 0.7f ? new Color(1,1,1,0.8f) : new Color(0.72f,0.9f,1,0.7f), UnityEngine.Random.Range(0.16f, 0.26f), false, len*0.6f);
        } }
    }
}

// ===================================================================
// HIRUDORA — the flying tiger's look: the 3D tiger, and in the Pass07
// style the Storm face riding on its head with the tail behind
// ===================================================================
/// <summary>
/// The look HirudoraTiger flies with. The 3D tiger is TigerFx, which Styles.Apply shapes for either
/// style. With MaskIn3D above 0 (Pass07) the Storm head (tiger_head.json) rides on the tiger's face
/// and the Storm tail (tiger_tail.json), the body streaming behind the head, follows it, in fur
/// when TigerBodyFx.Fur3D is set. Without the tiger's volume mesh the Storm parts fly alone, sized
/// by the lane radius. With nothing to draw, Make returns null and the tiger flies unseen.
/// </summary>
public sealed class HirudoraLook : MonoBehaviour {
    /// <summary>1 shows the Storm face on the 3D tiger (Pass07); 0 leaves the tiger alone (Pass08).</summary>
    public static float MaskIn3D = 0f;
    // head and tail sizes (largest half-extent) and the tail's distance behind the face, in lane radii
    public static float HeadSize = 0.8f, TailSize = 1.3f, TailBack = 1.1f;
    static Material headMat, tailMat;
    // The Storm face draws over the tiger's layers (3011-3015); the tail draws under them.
    public static Material HeadMat { get { return headMat ? headMat : (headMat = Queue(Fx.AlphaTex(GuyFx.StormTex("2efb_hdr_hdr01_00_0.png")), 3016)); } }
    public static Material TailMat { get { return tailMat ? tailMat : (tailMat = Queue(Fx.AlphaTex(GuyFx.StormTex("2efb_hdr_tailbl_0.png")), 3009)); } }
    TigerFx tiger;
    MeshRenderer head, tail, fur;
    MaterialPropertyBlock mpb;
    Vector3 dir, collapseAt; float radius, born, colT, headK, tailK; bool collapsing;

    static Material Queue(Material m, int q) { if (m) m.renderQueue = q; return m; }
    // The 0.01 floor keeps a flat mesh from scaling without bound.
    static float Extent(Mesh m) { var e = m.bounds.extents; return Mathf.Max(0.01f, Mathf.Max(e.x, Mathf.Max(e.y, e.z))); }

    public static HirudoraLook Make(Transform parent, Vector3 dir, float radius) {
        // Hirudora's lane and blast follow this call, so a failure is logged and gives no look.
        try {
            var tiger = TigerFx.Begin(parent, dir);
            Mesh hm = MaskIn3D > 0f ? StormFx.Mesh("tiger_head.json") : null, tm = MaskIn3D > 0f ? StormFx.Mesh("tiger_tail.json") : null;
            if (!tiger && !hm && !tm) return null;
            var go = new GameObject("MightGuyHirudoraLook"); go.transform.SetParent(parent, false);
            var h = go.AddComponent<HirudoraLook>();
            h.tiger = tiger; h.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            h.radius = Mathf.Max(0.5f, radius); h.born = Time.time; h.mpb = new MaterialPropertyBlock();
            if (hm) { h.head = StormFx.Part(go.transform, "tiger_head.json", HeadMat, "tigerStormHead"); h.headK = HeadSize / Extent(hm); }
            if (tm) { h.tail = StormFx.Part(go.transform, "tiger_tail.json", TailMat, "tigerStormTail"); h.tailK = TailSize / Extent(tm);
                h.fur = TigerBodyFx.Fur(go.transform, "tiger_tail.json"); }
            // Placed on the first frame, before it renders.
            h.LateUpdate();
            return h;
        } catch (Exception e) { Plugin.Log.LogWarning("MIGHTGUY_HIRUDORA look " + e.Message); return null; }
    }

    /// <summary>
    /// Shows the Storm head and tail once, tiny and in front of the camera, for a moment, so their
    /// first real flight does not stall on a first draw. Missing meshes skip it.
    /// </summary>
    public static void WarmRender() {
        try {
            Mesh hm = StormFx.Mesh("tiger_head.json"), tm = StormFx.Mesh("tiger_tail.json");
            if (!hm && !tm) return;
            var go = new GameObject("MightGuyHirudoraWarm");
            var cam = Fx.Cam();
            if (cam) go.transform.position = cam.transform.position + cam.transform.forward * 3f;
            go.transform.localScale = Vector3.one * 0.001f;
            if (hm) StormFx.Part(go.transform, "tiger_head.json", HeadMat, "warmHead");
            if (tm) StormFx.Part(go.transform, "tiger_tail.json", TailMat, "warmTail");
            UnityEngine.Object.Destroy(go, 0.2f);
        } catch (Exception e) { Plugin.Log.LogWarning("MIGHTGUY_HIRUDORA warm " + e.Message); }
    }

    /// <summary>
    /// The tiger collapses into the point, and the Storm parts fade with it over 0.12 s. Repeat
    /// calls are ignored.
    /// </summary>
    public void Collapse(Vector3 point) {
        if (collapsing) return;
        collapsing = true; colT = Time.time; collapseAt = point;
        try { if (tiger) tiger.Collapse(point); }
        catch (Exception e) { Plugin.Log.LogWarning("MIGHTGUY_HIRUDORA collapse " + e.Message); }
    }

    void LateUpdate() {
        // The tiger alone places itself.
        if (!head && !tail) return;
        float t = Time.time - born;
        // the tiger's beat: quick growth from 55% to full size over 0.16 s
        float p = Mathf.Clamp01(t / 0.16f); p = 1f - (1f - p) * (1f - p);
        Vector3 at = transform.position + dir * TigerFx.Ahead * p, fwd = dir; float s = 0.55f + 0.45f * p;
        // On the tiger the face follows its face point, facing and size, collapse included.
        if (tiger && tiger.FaceFwd.sqrMagnitude > 0.0001f) { at = tiger.FacePos; fwd = tiger.FaceFwd; s = tiger.FaceScale / Mathf.Max(0.01f, TigerFx.Scale); }
        float a = Mathf.Clamp01(MaskIn3D);
        if (collapsing) {
            // As the tiger's collapse: 0.12 s, size down to 6% on the point.
            float c = Mathf.Clamp01((Time.time - colT) / 0.12f);
            if (!tiger) { at = Vector3.Lerp(at, collapseAt, c); s *= Mathf.Lerp(1f, 0.06f, c * c); }
            a *= 1f - c;
            if (c >= 1f) { foreach (var r in new MeshRenderer[] { head, tail, fur }) if (r) r.enabled = false; enabled = false; return; }
        }
        // Near-vertical flight takes forward as the up reference, as the tiger does.
        var rot = Quaternion.LookRotation(fwd, Mathf.Abs(fwd.y) > 0.97f ? Vector3.forward : Vector3.up);
        if (head) {
            head.transform.SetPositionAndRotation(at, rot); head.transform.localScale = Vector3.one * (radius * headK * s);
            mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, a)); head.SetPropertyBlock(mpb); }
        if (tail) {
            var tp = at - fwd * (radius * TailBack * s);
            tail.transform.SetPositionAndRotation(tp, rot); tail.transform.localScale = Vector3.one * (radius * tailK * s);
            mpb.SetColor("_TintColor", new Color(0.92f, 0.97f, 1f, a * 0.8f)); tail.SetPropertyBlock(mpb);
            if (fur) {
                fur.transform.SetPositionAndRotation(tp, rot); fur.transform.localScale = Vector3.one * (radius * tailK * s * TigerBodyFx.Shell);
                mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, a * 0.5f)); fur.SetPropertyBlock(mpb); } }
    }
}

/// <summary>
/// The tiger's body fur. With Fur3D (Styles.Apply sets it for the Pass07 look only) HirudoraLook
/// wraps the Storm tail, the tiger's body, in a shell of fur (GuyFx.MFur) a little larger than it.
/// </summary>
public static class TigerBodyFx {
    public static bool Fur3D = false;
    internal const float Shell = 1.1f;

    /// <summary>The fur shell over a body part, or null with Fur3D off or the mesh missing.</summary>
    internal static MeshRenderer Fur(Transform parent, string mesh) {
        if (!Fur3D || !StormFx.Mesh(mesh)) return null;
        return StormFx.Part(parent, mesh, GuyFx.MFur, "tigerFur");
    }
}
}
