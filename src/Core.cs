using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;
using EntityStates;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace MightGuyMod
{
    // The "air cloak" (MightGuy_TigerSheath / _DragonSheath). A hollow tapered sleeve of membrane
    // trailing behind an anchor, drawn as one closed mesh per layer.
    public sealed class VaporSheath : MonoBehaviour
    {
        /// <summary>
        /// These fix the vertex and index counts of every layer's mesh, which Add allocates once
        /// per layer.
        /// </summary>
        const int NR = 24; // rings along the sleeve length
        const int NS = 32; // sides around

        public readonly System.Collections.Generic.List<Layer> layers = new System.Collections.Generic.List<Layer>();

        [NonSerialized] public float R0 = 1f, R1 = 1.4f, R2 = 0.3f; // taper: front -> widest -> rear
        [NonSerialized] public float Swell = 0.18f;                  // where the widest point is, 0..1
        [NonSerialized] public float Length = 12f;
        [NonSerialized] public float FrontFade = 0.05f;
        [NonSerialized] public float TailFrom = 0.5f;
        [NonSerialized] public float NearA = 3f, NearB = 8f;
        [NonSerialized] public float ClearRadius = 1f, ClearAlpha = 0.25f;
        [NonSerialized] public float Sag;
        [NonSerialized] public float Undulate = 0.3f;                // side-to-side travelling wave
        [NonSerialized] public float Flick = 1f;                     // speed of the jagged lobes
        [NonSerialized] public float AlphaMul = 1f, LenMul = 1f, RMul = 1f, FrontRMul = 1f;
        [NonSerialized] public float DepthA, DepthB;
        [NonSerialized] public Vector3 Anchor, Axis = Vector3.forward, ClearAt;
        [NonSerialized] public bool HasClear, Measure = true;
        [NonSerialized] public string Tag = "sheath";
        [NonSerialized] public int Streams;
        [NonSerialized] public Material StreamMat;
        [NonSerialized] public float StreamU = 0.12f, StreamW = 0.22f, StreamLife = 0.35f, StreamOut = 1.08f;
        [NonSerialized] public float StreamAlpha = 0.8f;
        [NonSerialized] public float StreamSpin = 40f;
        [NonSerialized] public Color StreamColor = Color.white;
        readonly System.Collections.Generic.List<EntryRibbon> streams = new System.Collections.Generic.List<EntryRibbon>();
        /// <summary>
        /// A negative colT or driveT means that phase hasn't started.
        /// </summary>
        float born, colT = -1f, colDur = 0.12f, driveT = -1f, driveDur = 0.16f;
        Vector3 lastAnchor, colAt, driveDir;
        bool haveLast, frayed;
        float axMax, axSum; int axN;
        float driveDist;
        Action<VaporSheath> onFray;

        // Ring centres and radii of the first layer, sampled each frame.
        readonly Vector3[] ringC = new Vector3[NR];
        readonly float[] ringR = new float[NR];

        public static VaporSheath Make(string name)
        {
            var go = new GameObject(name);
            var c = go.AddComponent<VaporSheath>();
            c.born = Time.time;
            return c;
        }

        public sealed class Layer
        {
            public Material mat;
            public Color tint = Color.white;
            public float r = 1f, len = 1f, alpha = 1f, centre = 0.3f, rimPow, lobe = 0.2f;
            public float phase, back, scroll = 1.6f;
            public float gap;
            public float tilesU = 5f, tilesV = 1.4f;
            internal Mesh mesh;
            internal MeshRenderer mr;
            internal Vector3[] v;
            internal Color[] c;
            internal Vector2[] uv;
            internal MaterialPropertyBlock mpb;
        }

        /// back: shifts the whole layer back along the sleeve. tilesU/V: membrane texture tiling.
        public Layer Add(Material m, Color tint, float r, float len, float alpha, float rimPow,
            float centre, float lobe, float phase, float scroll, float back = 0)
        {
            var L = new Layer { mat = m, tint = tint, r = r, len = len, alpha = alpha, rimPow = rimPow,
                centre = centre, lobe = lobe, phase = phase, scroll = scroll, back = back };

            // Each ring gets one extra column that repeats the s = 0 vertex, so the texture can
            // run from 0 to tilesU across the seam. That makes 24 × 33 = 792 vertices.
            int nv = NR * (NS + 1);
            L.v = new Vector3[nv]; L.c = new Color[nv]; L.uv = new Vector2[nv];

            // Two triangles per quad between neighbouring rings.
            int[] tris = new int[(NR - 1) * NS * 6];
            // The index count is (NR − 1) · NS · 6 = 4416.
            int ti = 0;
            for (int i = 0; i < NR - 1; i++)
            {
                for (int s = 0; s < NS; s++)
                {
                    // a and b sit on ring i, and c and d on ring i + 1. Swapping the a-c-b / b-c-d
                    // order flips which side of the sleeve faces out.
                    int a = i * (NS + 1) + s;
                    int b = a + 1;
                    int c = a + NS + 1;
                    int d = c + 1;
                    tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                }
            }

            L.mesh = new Mesh { name = "VaporSheath" };
            L.mesh.MarkDynamic();
            L.mesh.vertices = L.v;
            L.mesh.uv = L.uv;
            L.mesh.colors = L.c;
            L.mesh.triangles = tris;
            // Vertices are rewritten every frame and the bounds are never recalculated, so a fixed
            // 4000-unit box around this object's origin keeps the mesh from being culled wherever
            // the sleeve goes.
            L.mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4000f);

            var g = new GameObject("layer");
            g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = L.mesh;
            L.mr = g.AddComponent<MeshRenderer>();
            L.mr.sharedMaterial = m;
            L.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            L.mr.receiveShadows = false;
            L.mpb = new MaterialPropertyBlock();
            layers.Add(L);
            return L;
        }

        /// The sleeve shrinks and crushes in toward `p` over `dur`, fading as it lands. `fray` is called once
        /// when it arrives.
        public void Collapse(Vector3 p, float dur, Action<VaporSheath> fray = null)
        {
            // Only the first call counts. Later calls, with their new targets or callbacks, are
            // ignored.
            if (colT >= 0f) return;
            colT = Time.time;
            colAt = p;
            // The floor keeps the division for colA finite when the duration is zero or negative.
            colDur = Mathf.Max(0.04f, dur);
            onFray = fray;
            EndStreams();
            LogAxis();
        }

        /// The whole sleeve rides forward along `dir` past `through` and thins as it goes, then is destroyed.
        public void Drive(Vector3 through, Vector3 dir, float dur, Action<VaporSheath> fray = null)
        {
            if (driveT >= 0f) return;
            driveT = Time.time;
            driveDir = dir.normalized;
            // This is the distance from the anchor to `through` along dir, plus 8, and never under
            // 4. A point 10 units ahead gives 18, and a point behind the anchor gives 4.
            driveDist = Mathf.Max(4f, Vector3.Dot(through - Anchor, driveDir) + 8f);
            driveDur = Mathf.Max(0.05f, dur);
            onFray = fray;
            EndStreams();
        }

        /// <summary>
        /// Destroy is deferred, so OnDestroy later calls EndStreams again on an already empty list.
        /// </summary>
        public void Kill()
        {
            EndStreams();
            LogAxis();
            GameObject.Destroy(gameObject);
        }

        /// Ends every ribbon this sleeve spawned, so none outlives it.
        void EndStreams()
        {
            // Unity's null check skips ribbons that were already destroyed elsewhere.
            foreach (var er in streams) if (er) er.End();
            streams.Clear();
        }

        // How far the sleeve's axis deviates from the anchor's real motion while it runs.
        void LogAxis() { if (axN > 0) { Plugin.Log.LogInfo("MIGHTGUY_AXIS " + Tag + " bodyVsMotion max=" + axMax.ToString("0.00") + " mean=" + (axSum / axN).ToString("0.00") + " deg samples=" + axN); axN = 0; } }

        void OnDestroy()
        {
            EndStreams();
            // Meshes made with new Mesh aren't freed with the GameObject, so each layer's mesh is
            // destroyed here.
            foreach (var L in layers) if (L.mesh) GameObject.Destroy(L.mesh);
        }

        // ---- surface ---------------------------------------------------------------------------------------

        // Where the sleeve's surface is at parameter u, taken from the first layer's rings.

        public Vector3 RingCentre(float u)
        {
            // This picks the nearest ring without interpolating, so u = 0.5 gives ring 12. The
            // values come from the last LateUpdate and are zero before the first one.
            int i = Mathf.Clamp(Mathf.RoundToInt(u * (NR - 1)), 0, NR - 1);
            return ringC[i];
        }

        public float RingRadius(float u)
        {
            int i = Mathf.Clamp(Mathf.RoundToInt(u * (NR - 1)), 0, NR - 1);
            return ringR[i];
        }

        void LateUpdate()
        {
            float t = Time.time, k = t - born;
            // Fallback so the sleeve still updates when there's no camera.
            Camera cam = Fx.Cam();
            // The fallback puts the viewer 20 units behind the anchor along the axis.
            Vector3 camPos = cam ? cam.transform.position : Anchor - Axis * 20f;
            Vector3 W = Axis.sqrMagnitude > 1e-6f ? Axis.normalized : Vector3.forward;

            // Sampling stops once a collapse or drive starts, since those pull the sleeve off the
            // anchor's real motion.
            if (haveLast && Measure && colT < 0f && driveT < 0f)
            {
                Vector3 dm = Anchor - lastAnchor;
                // Frames slower than 4 units per second are skipped, so jitter on a nearly still
                // anchor doesn't skew the angle stats.
                if (dm.magnitude > Time.deltaTime * 4f)
                {
                    float ax = Vector3.Angle(W, dm);
                    axMax = Mathf.Max(axMax, ax); axSum += ax; axN++;
                }
            }
            // This is updated every frame even when not sampling, so resuming never measures a
            // stale jump.
            lastAnchor = Anchor; haveLast = true;

            float aMul = AlphaMul, lMul = LenMul, colA = 0, driveA = 0;
            if (colT >= 0f)
            {
                colA = Mathf.Clamp01((t - colT) / colDur);
                // The sleeve is destroyed 0.25 s after colDur regardless. fray fires here only if
                // the arrival check below never got to run.
                if (t - colT > colDur + 0.25f)
                {
                    if (!frayed) { frayed = true; onFray?.Invoke(this); }
                    GameObject.Destroy(gameObject); return;
                }
                // fray fires once on arrival, and the sleeve then lingers for the 0.25 s grace
                // while it dims.
                if (colA >= 1f && !frayed) { frayed = true; onFray?.Invoke(this); }
                // Dim as it lands
                aMul *= 1f - GuyFx.SS(0.6f, 1f, Mathf.Clamp01((t - colT) / (colDur + 0.2f)));
            }
            if (driveT >= 0f)
            {
                driveA = Mathf.Clamp01((t - driveT) / driveDur);
                if (driveA >= 1f)
                {
                    if (!frayed) { frayed = true; onFray?.Invoke(this); }
                    GameObject.Destroy(gameObject); return;
                }
                // The drive fades quadratically, so halfway through alpha is at 0.75.
                aMul *= 1f - driveA * driveA;
            }

            // Basis: W is the axis, E/F span the cross-section.
            Vector3 E = Vector3.ProjectOnPlane(Vector3.up, W);
            // When the axis is near vertical, up projects to almost nothing, and forward gives a
            // usable perpendicular instead.
            if (E.sqrMagnitude < 0.001f) E = Vector3.ProjectOnPlane(Vector3.forward, W);
            E.Normalize();
            Vector3 F = Vector3.Cross(E, W).normalized;

            Vector3 toClear = ClearAt - camPos; float clearDist = toClear.magnitude;
            Vector3 clearDir = toClear / Mathf.Max(0.001f, clearDist);

            for (int l = 0; l < layers.Count; l++)
            {
                var L = layers[l];
                float len = Length * L.len * lMul;
                float ph = L.phase;

                // ---- ring centres and radii ---------------------------------------------------------------
                for (int i = 0; i < NR; i++)
                {
                    float u = i / (float)(NR - 1);
                    float dist = L.back + u * len;
                    // The front grows from R0·FrontRMul to R1 over [0, Swell], and the rear
                    // shrinks to R2 with a 0.85 power. With the defaults (Swell 0.18), u = 0.59 is
                    // halfway down the rear, 0.5^0.85 ≈ 0.555, so the radius is 1.4 − 1.1·0.555 ≈
                    // 0.79 before L.r·RMul. The 0.01 floors keep a Swell of 0 or 1 from dividing
                    // by zero.
                    float taper = u < Swell
                        ? Mathf.Lerp(R0 * FrontRMul, R1, GuyFx.SS(0f, 1f, u / Mathf.Max(0.01f, Swell)))
                        : Mathf.Lerp(R1, R2, Mathf.Pow((u - Swell) / Mathf.Max(0.01f, 1f - Swell), 0.85f));
                    taper *= L.r * RMul;

                    // The undulation builds along the length instead of being there from u=0.
                    Vector3 c = Anchor - W * dist
                              + F * (Mathf.Sin(k * 5.5f - u * 6f + ph) * Undulate * u)
                              + E * (Mathf.Cos(k * 4.3f - u * 5f + ph * 1.7f) * Undulate * 0.5f * u - Sag * GuyFx.SS(0f, 0.45f, u));

                    // Collapse: the whole sleeve crushes in toward the landing point as it resolves.
                    if (colA > 0f)
                    {
                        // The head is pulled fully onto colAt and the tail only a quarter as hard,
                        // while the tail also slides forward by up to 0.45 of the length. At colA
                        // = 1 the radius ends at 0.08 at the head and 0.98 at the tail.
                        float fw = Mathf.Lerp(1f, 0.25f, u);
                        c = Vector3.Lerp(c, colAt, colA * colA * fw) + W * (colA * len * 0.45f * u);
                        taper *= Mathf.Lerp(1f, 0.08f + u * 0.9f, colA);
                    }

                    // Drive: the whole sleeve rides forward and thins; the head moves most.
                    if (driveA > 0f)
                    {
                        // This eases in quadratically. The head travels the full driveDist and the
                        // tail 60% of it.
                        c += driveDir * driveDist * driveA * driveA * (1f - 0.4f * u);
                        taper *= Mathf.Lerp(1f, 0.35f, driveA);
                    }

                    // Only layer 0 feeds RingCentre, RingRadius and the streams, so other layers
                    // with a different back or len don't move them.
                    if (l == 0) { ringC[i] = c; ringR[i] = taper; }

                    // This is a fade-in over [0, FrontFade] multiplied by a fade-out from TailFrom
                    // to the tail.
                    float fade = GuyFx.SS(0f, FrontFade, u) * (1f - GuyFx.SS(TailFrom, 1f, u));

                    for (int s = 0; s <= NS; s++)
                    {
                        float th = s / (float)NS * Mathf.PI * 2f;
                        Vector3 pr = F * Mathf.Cos(th) + E * Mathf.Sin(th);

                        // Lumpy radial shape, growing along the length.
                        float r = taper * (1f + L.lobe * (
                                      0.5f  * Mathf.Sin(3f * th + ph + k * 1.3f  - u * 4f)               // one broad hump
                                      + 0.3f  * Mathf.Sin(5f * th - k * 2.1f * Flick + u * 7f + ph * 2f)  // counter-rotating
                                      + 0.2f * Mathf.Sin(9f * th + k * 5f * Flick - u * 13f + ph))        // small detail on top
                                      * (0.35f + u));

                        Vector3 p = c + pr * r;
                        int ix = i * (NS + 1) + s;
                        L.v[ix] = p;

                        Vector3 tc = camPos - p;
                        float dc = tc.magnitude;
                        tc /= Mathf.Max(0.001f, dc);
                        // pr is the unit radial direction, so cw is 1 on the silhouette and 0
                        // where the surface faces the camera.
                        float cw = 1f - Mathf.Abs(Vector3.Dot(pr, tc));
                        // rimPow > 0 selects membrane mode. Otherwise centre is the alpha seen
                        // face-on.
                        float a = L.rimPow > 0
                                ? Mathf.Pow(cw, L.rimPow)                          // membrane: bright at the edge
                                : Mathf.Lerp(L.centre, 1f, cw * cw);               // shell
                        a *= L.alpha * fade * aMul * GuyFx.NearK(dc, NearA, NearB);

                        // Depth fade toward the clear point along the view ray.
                        if (HasClear && DepthA > 0f)
                            a *= GuyFx.SS(clearDist - DepthA, clearDist - DepthB, Vector3.Dot(p - camPos, clearDir));

                        // Noise gap: a cheap sine mask lets the membrane drop out in places. Only where gap>0.
                        if (L.gap > 0f)
                            a *= Mathf.Lerp(1f - L.gap, 1f, GuyFx.SS(-0.15f, 0.45f,
                                0.6f * Mathf.Sin(2f * th + ph + u * 2.5f - k * 0.8f)
                                + 0.4f * Mathf.Sin(3f * th - ph * 1.3f + u * 1.5f + k * 1.2f)));

                        // Clear a hole where the sleeve covers the clear point from the camera
                        if (HasClear && dc < clearDist + ClearRadius)
                        {
                            // Distance of p from the camera-to-clear-point ray, rescaled to the
                            // clear point's depth. For example, p 2 units off the ray at depth 5
                            // with clearDist = 10 gives perp = 4. The 0.5 floor stops points near the
                            // camera from blowing up.
                            float perp = Vector3.Cross(p - camPos, clearDir).magnitude * clearDist
                                       / Mathf.Max(0.5f, Vector3.Dot(p - camPos, clearDir));
                            a *= Mathf.Lerp(ClearAlpha, 1f, GuyFx.SS(0.65f, 1.25f, perp / Mathf.Max(0.1f, ClearRadius)));
                        }

                        // The vertex colour carries only alpha, and the tint comes from the
                        // property block below.
                        L.c[ix] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                        // Texture scrolls along the length.
                        L.uv[ix] = new Vector2((float)s / NS * L.tilesU,
                                                u * L.tilesV - k * L.scroll + ph * 0.37f);
                    }
                }

                L.mesh.vertices = L.v;
                L.mesh.colors = L.c;
                L.mesh.uv = L.uv;
                // A property block lets layers share one material yet keep their own tint.
                L.mpb.SetColor("_TintColor", L.tint);
                L.mr.SetPropertyBlock(L.mpb);
            }

            // ---- linger streams --------------------------------------------------------
            // Ribbons fed from points around the sleeve at ring StreamU, just outside the surface.
            if (Streams > 0 && colT < 0f && driveT < 0f && StreamMat)
            {
                while (streams.Count < Streams)
                {
                    var er = EntryRibbon.Make(StreamMat, StreamColor);
                    // Each ribbon's life varies between 0.8 and 1.25 times StreamLife.
                    er.life = StreamLife * UnityEngine.Random.Range(0.8f, 1.25f);
                    er.wHead = StreamW * 0.5f; er.wMid = StreamW; er.wTail = StreamW * 0.3f;
                    er.alpha = StreamAlpha * aMul; er.tiles = 1f;
                    er.nearSize = 4f;
                    streams.Add(er);
                }
                for (int i = 0; i < streams.Count; i++)
                {
                    // Even ribbons spin one way and odd ones the other at StreamSpin degrees per
                    // second, with a ±0.3 rad wobble.
                    float a = i / (float)Streams * Mathf.PI * 2f + k * StreamSpin * Mathf.Deg2Rad
                              * (i % 2 == 0 ? 1f : -1f) + Mathf.Sin(k * 3f + i) * 0.3f;
                    Vector3 rim = F * Mathf.Cos(a) + E * Mathf.Sin(a);
                    // This takes the nearest ring to StreamU, so the default 0.12 lands on ring 3.
                    int j = Mathf.Clamp(Mathf.RoundToInt(StreamU * (NR - 1)), 0, NR - 1);
                    streams[i].alpha = StreamAlpha * aMul;
                    // StreamOut scales the layer-0 radius, so 1.08 puts the feed point 8% outside
                    // the surface.
                    streams[i].Feed(ringC[j] + rim * ringR[j] * StreamOut);
                }
            }
        }
    }

    public static class FxLook
    {
        // Sleeve look.
        public static bool TigerSheath = true;
        public static float TS_R0 = 0.95f, TS_R1 = 1.2f, TS_R2 = 0.15f;
        public static float TS_Swell = 0.16f;          // where the sleeve is widest, along its length
        public static float TS_Len = 18f;
        public static float TS_Front = 0.22f, TS_Tail = 0.35f;
        public static float TS_Und = 0.25f;
        public static float TS_Clear = 0.85f, TS_ClearA = 0.3f;
        public static float TS_AWhite = 0.32f, TS_AWhite2 = 0.22f, TS_ABlue = 0.55f;
        public static float TS_Gap = 0.8f;
        public static float TS_NearA = 5f, TS_NearB = 10f;
        public static float TS_Streams = 6f, TS_StreamW = 0.3f, TS_StreamLife = 0.3f;
        public static float TS_FrontAt = 0.55f;
        public static float TS_Fray = 26f;

        // Dragon sleeve (MightGuy_DragonSheath).
        public static bool DragonSheath = true;
        public static float DS_R0 = 1.6f, DS_R1 = 2.4f, DS_R2 = 0.5f;
        public static float DS_Swell = 0.12f;
        public static float DS_Len = 22f;
        public static float DS_Front = 0.08f, DS_Tail = 0.5f;
        public static float DS_Und = 0.45f;
        public static float DS_Sag = 1.2f;
        public static float DS_Clear = 1.6f, DS_ClearA = 0.15f;
        public static float DS_ADeep = 0.4f, DS_ARim = 0.9f, DS_AInner = 0.2f;
        public static float DS_NearA = 3f, DS_NearB = 6.5f;
        public static float DS_Gap = 0.6f;
        public static float DS_DepthA = 1.2f, DS_DepthB = -0.6f;
        public static float DS_TrailFlames = 1f;
        public static float DS_Streams = 7f, DS_StreamW = 0.35f, DS_StreamLife = 0.45f;
        public static float DS_Start = 0.7f;
        public static float DS_NeckAlpha = 0.12f;
        public static float DS_BunchLen = 0.35f, DS_BunchR = 1.35f;
        public static float DS_Drive = 50f, DS_DriveDur = 0.16f;

        // ---- Emitter-ribbon look ------------------------------------------------------ defaults = current look
        public static int ER_Orient = 0;
        public static float ER_Drop = 0f;
        public static float ER_Life = 0.34f, ER_W0 = 0.6f, ER_W1 = 1.05f, ER_W2 = 0.45f, ER_Peak = 0.35f;
        public static float ER_Near = 3f, ER_Ramp = 0.12f;
        public static float ER_Flat = 0f, ER_NearO = 0f, ER_Back = 0.35f, ER_Boost = 1f;
        public static float ER_Alpha = 0.9f, ER_CoreAlpha = 0f, ER_CoreW = 0.45f;
        public static float ER_Shoulder = 0f;
    }
}
