using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    public sealed class LeafHurricane : EntityStates.BaseSkillState
    {
        // Spinning hurricane: keeps the carried launch, spins with it, and strikes in three passes along the path.
        public static float SpinTurns = 3f;
        public static float CarryDecay = 0.30f;
        // The launch holds the carried speed flat before decaying.
        public static float LaunchHold = 0.32f;
        public Vector3 carry; private float duration, spinDur;     // the full run, and how much of it is the spinning phase
        private int hits; private bool recov;
        private Gesture g; private ActionPlay act; private GuyForm form; private HurricaneFx look;
        public bool launch; public Vector3 surfN; public Vector3 surfP; public HurtBoxReference targetRef;   // launched off a surface; aimed at a target
        private HurtBox target;
        private Vector3 passFrom;
        // how long this run is scaled against: higher attack speed is a quicker cast
        private float Scale => 1f / Mathf.Max(0.6f, attackSpeedStat);
        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            form = GuyGates.Form(characterBody);
            Machines.StopWeapon(this.gameObject); // the weapon stops while the body is committed to this
            target = targetRef.ResolveHurtBox();
            spinDur = Tuning.HurricaneSpinSeconds.Value * Scale;
            // Example: a spin of 0.6 at scale 1 gives a run of 0.82.
            duration = spinDur + 0.22f * Scale;   // whole run, and how much of it is the spinning phase (scaled by attack speed)
            CharVisual visual = CharVisual.Find(characterBody);
            if (visual) { act = new ActionPlay { clip = "cmr02", startF = 12, endF = 16, duration = 0.07f, holdEnd = true }; visual.PlayAction(act); look = HurricaneFx.Begin(visual, characterBody, form, duration + 0.05f, "l foot"); }
            Snd.Sfx(form == GuyForm.Zero ? "Hurricane" : "HurricaneFire", gameObject);
            Lines.Hurricane(this.characterBody);
            if (launch) { GuyFx.FlickerVanish(surfP + surfN * 0.6f, carry, form, surfP, true); if (form != GuyForm.Zero) GuyFx.Crack(surfP, surfN, form == GuyForm.Eighth ? 7.0f : 4.6f); }
            if (isAuthority && characterMotor)
            {
                if (launch)
                {
                    // the carried speed comes off the surface itself: unground the body and give it the full carried velocity
                    characterMotor.Motor.ForceUnground(0.1f);
                    characterMotor.velocity = carry; characterMotor.moveDirection = Vector3.zero;
                    Vector3 f = carry; f.y = 0f;
                    // Facing changes only when the horizontal carry exceeds 0.1, so a
                    // near-vertical launch keeps the current facing.
                    if (characterDirection && f.sqrMagnitude > 0.01f) characterDirection.forward = f.normalized;
                }
                else
                {
                    // the carried lateral speed is kept; the upward part is floored at 3 while airborne so the body does not start falling
                    Vector3 f = carry; f.y = 0f;
                    characterMotor.velocity = new Vector3(f.x, Mathf.Max(characterMotor.velocity.y, characterMotor.isGrounded ? 0f : 3f), f.z);
                    characterMotor.moveDirection = Vector3.zero;
                }
            }
            // The first pass sweeps from where the run began.
            passFrom = characterBody.corePosition;
            // it flies through what stands in the way: collision comes off for this run, back on at exit. Not started when there is little carried speed
            if (isAuthority && carry.sqrMagnitude > 16f) PassThrough.On(characterMotor);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (launch && isAuthority && characterMotor)
            {
                // the carried launch is held for LaunchHold seconds, then decays
                float cut = fixedAge < LaunchHold ? 1f : Mathf.Exp(-5f * (fixedAge - LaunchHold));
                Vector3 v = carry * cut;
                // after the hold the upward speed is capped by the current one, so the body can fall
                if (fixedAge >= LaunchHold) v.y = Mathf.Min(carry.y * cut, characterMotor.velocity.y);
                characterMotor.velocity = v;
                // walkSpeed is floored at 1 to keep the division finite.
                characterMotor.moveDirection = new Vector3(v.x, 0f, v.z) / Mathf.Max(1f, characterMotor.walkSpeed);
            }
            else if (isAuthority && characterMotor)
            {
                // off a leap the horizontal speed decays slowly, with partial gravity relief while airborne
                Vector3 v = characterMotor.velocity;
                // Per-tick factor. At a fixed step of 0.02 it is about 0.994, which leaves about
                // 0.74 of the horizontal speed after one second.
                float d = Mathf.Exp(-CarryDecay * Time.fixedDeltaTime);
                v.x *= d; v.z *= d;
                // Adds back 0.7 of the gravity magnitude per second upward while airborne.
                if (!characterMotor.isGrounded) v.y += -Physics.gravity.y * 0.7f * Time.fixedDeltaTime;
                characterMotor.velocity = v; characterMotor.moveDirection = new Vector3(v.x, 0f, v.z) / Mathf.Max(1f, characterMotor.walkSpeed);
            }
            // Each pass fires at a third of the spin phase: with spinDur 0.6 they land at 0.2, 0.4
            // and 0.6. The loop catches up when one tick crosses more than one mark, so no pass is
            // skipped and hits never exceeds 3.
            while (hits < 3 && fixedAge >= spinDur * (hits + 1) / 3f) { hits++; Pass(hits); }
            if (!recov && fixedAge >= spinDur)  // the kick and the effect end with the spin
            {
                recov = true; CharVisual v = CharVisual.Find(characterBody);
                if (v) { if (act != null) v.EndAction(act); act = null; v.SpinDeg = 0f; }
                if (look) look.End(0.15f);
            }
            // Only the authority advances the state machine; remote copies follow it.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void Update()
        {
            base.Update();
            CharVisual v = CharVisual.Find(characterBody); if (!v) return;
            // After the spin, the kick weight fades out over 0.2s.
            if (recov) { v.SpinDeg = 0f; v.KickW = Mathf.Clamp01(1f - (age - spinDur) / 0.2f); return; }
            // the kick blends in first, the spin layered on top while the body spins
            v.KickW = Mathf.Clamp01(age / 0.06f);
            float a = Mathf.Clamp01(age / Mathf.Max(0.05f, spinDur));
            // the rotation turns evenly to SpinTurns revolutions over the spin phase
            v.SpinDeg = 360f * SpinTurns * a;
        }
        private void Pass(int n)
        {
            GuyFx.HurricaneBurst(characterBody, form, n);
            // The burst effect plays on every copy, but damage is dealt only on the server.
            if (!NetworkServer.active) return;
            CharacterBody a = characterBody;
            // Each pass deals a third of HurricaneDamage, times 1.6 in Eighth or 1.3 in Seventh,
            // so all three together come to the full figure. Crit is rolled once per pass and
            // shared by every body it strikes.
            float r = Tuning.HurricaneRadius.Value * Tuning.HurricaneMul(form), d = Tuning.HurricaneDamage.Value / 3f * (form == GuyForm.Eighth ? 1.6f : form == GuyForm.Seventh ? 1.3f : 1f); bool crit = a.RollCrit();
            // every body along the path takes the step, and the aimed target takes it once if it is close enough
            int connected = 0; System.Collections.Generic.List<HurtBox> got = new System.Collections.Generic.List<HurtBox>();
            Combat.Capsule(a, passFrom, a.corePosition, r, got, new System.Collections.Generic.HashSet<HealthComponent>());
            // sample the whole path, not just the new end. The starting point of this pass is the end of the previous one, so no stretch of the stroke is skipped
            Vector3 from = passFrom; passFrom = a.corePosition;
            // The aimed target is added only when it is alive, within r + 3 of the body, and not
            // already collected under the same health component, so it is never struck twice in
            // one pass.
            if (target && target.healthComponent && target.healthComponent.alive && Combat.Target(target, a)) { Vector3 t = Combat.Point(target, a.corePosition) - a.corePosition; if (t.magnitude < r + 3f) { bool dup = false; foreach (HurtBox b in got) if (b.healthComponent == target.healthComponent) dup = true; if (!dup) got.Add(target); } }
            foreach (HurtBox t in got)
            {
                // Each body is struck at the point on this pass's stroke nearest to it.
                Vector3 nearest = ClosestOnSegment(from, a.corePosition, t.transform.position), c = Combat.Point(t, nearest);
                // Skips bodies more than 3.2 above or below the nearest point of this pass's
                // stroke.
                if (Mathf.Abs(c.y - nearest.y) > 3.2f) continue;
                // Knockback points outward from the body; a target directly above or below it is
                // pushed along the body's forward instead.
                Vector3 o = c - a.corePosition; o.y = 0f; o = o.sqrMagnitude > .01f ? o.normalized : transform.forward;
                Combat.Source = "M2.Hurricane." + n; Combat.Big = n == 3;
                if (Combat.Deal(a, t, c, d, n == 3 ? 1f : .7f, crit, (o + Vector3.up * .45f).normalized * (n == 3 ? 2600f : 700f), DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary)) connected++; // the final step knocks back harder than the earlier ones
            }
            // Combat.Big only marks this pass's hits; it is cleared so later damage does not
            // inherit it.
            Combat.Big = false;
            if (connected > 0 && n == 3) GuyGates.AddReady(a, Tuning.ReadyPerHurricane.Value, "Hurricane"); // a final pass that connects grants Ready
        }
        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            // A stroke of almost no length collapses to its end point.
            Vector3 ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-4f) return b;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public override void OnExit()
        {
            if (isAuthority) PassThrough.Off(characterMotor);
            CharVisual v = CharVisual.Find(characterBody);
            if (v)
            {
                if (act != null) v.EndAction(act);
                v.SpinDeg = 0f; v.KickW = 0f;
            }
            if (look) look.End(0.12f);
            base.OnExit();
        }
        /// <summary>
        /// Until all three passes have landed, only skill-priority interrupts or higher can end the
        /// state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => hits < 3 ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        // launch data and target over the wire so remote copies run the same state
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(carry); w.Write(launch); w.Write(surfN); w.Write(surfP); NetworkExtensions.Write(w, targetRef); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); carry = r.ReadVector3(); launch = r.ReadBoolean(); surfN = r.ReadVector3(); surfP = r.ReadVector3(); targetRef = NetworkExtensions.ReadHurtBoxReference(r); }
    }
    public sealed class NightAura : MonoBehaviour
    {
        // Wreath around the body: three wreath meshes and two crescents, tinted crimson and line, in a plane facing the dash direction;
        // each vertex fades by its distance from the camera
        public static float WreathScale = 0.36f, Spin = 140f, FadeNear = 3f, FadeFar = 7f;   // fade window in world metres from the camera: hidden at 3, full by 7
        public static float AuraAlpha = 0f;   // off
        public static Color Crimson = new Color(.86f, .32f, .30f), LineTint = new Color(1f,.62f,.58f);
        private CharacterBody body; private sealed class Part { public Transform t; public Mesh mesh; public Vector3[] v; public Color[] c; public Color tint; public MeshRenderer r; }
        private readonly List<Part> parts = new List<Part>();
        private static readonly List<NightAura> live = new List<NightAura>();
        private static Material redMat, lineMat;
        /// <summary>
        /// A value of -1 marks an event that has not happened yet.
        /// </summary>
        private float charge = -1f, end = -1f, endFade = .35f, flareAt = -1f;   // charge while the dash lasts, end once it fades, flare on the dash finish beat
        private Part w1, w2, w3, c1, c2;
        private float born;
        private Vector3 dir;   // the wreath plane's facing: the dash direction
        private MaterialPropertyBlock mpb;
        static Material VC(Material m) { m.EnableKeyword("VERTEXCOLOR"); m.EnableKeyword("VERTEXALPHA"); if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f); if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", 1f); return m; }
        static Material RedMat { get { if (!redMat) { redMat = VC(Fx.AlphaTex(GuyFx.StormTex("5guveff1_ryu01_01_0.png"))); redMat.renderQueue = 3002; } return redMat; } }
        static Material LineMat { get { if (!lineMat) { lineMat = VC(Fx.Additive(GuyFx.StormTex("5guveff1_ryu01_04_0.png"))); lineMat.renderQueue = 3003; } return lineMat; } }
        public static void Warm() { var _r1 = RedMat; var _r2 = LineMat; var _r3 = StormFx.Mesh("ryu_wreath.json"); var _r4 = StormFx.Mesh("ryu_crescent.json"); }
        public static NightAura Make(CharacterBody b, Vector3 d)
        {
            GameObject go = new GameObject("MightGuyNightAura"); NightAura n = go.AddComponent<NightAura>();
            n.body = b; n.dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward; n.born = Time.time;
            n.mpb = new MaterialPropertyBlock();
            n.w1 = n.Add(go.transform, "ryu_wreath.json", RedMat, Crimson); n.w2 = n.Add(go.transform, "ryu_wreath.json", LineMat, LineTint); n.w3 = n.Add(go.transform, "ryu_wreath.json", RedMat, Crimson);
            n.c1 = n.Add(go.transform, "ryu_crescent.json", RedMat, Crimson); n.c2 = n.Add(go.transform, "ryu_crescent.json", RedMat, Crimson);
            // Placed and scaled on the first frame.
            n.LateUpdate();
            return n;
        }
        Part Add(Transform parent, string mesh, Material m, Color tint)
        {
            Mesh src = StormFx.Mesh(mesh);
            MeshRenderer r = StormFx.Part(parent, mesh, m, "flame"); Part p = new Part { t = r.transform, r = r, tint = tint };
            // Each part gets its own copy of the mesh, so writing vertex colours never touches the
            // shared source. Without a source mesh the part keeps only the tint.
            if (src) { p.mesh = Instantiate(src); r.GetComponent<MeshFilter>().sharedMesh = p.mesh; p.v = src.vertices; p.c = new Color[p.v.Length]; }
            parts.Add(p); return p;
        }
        /// <summary>
        /// Destroys the per-part mesh copies, which nothing else holds.
        /// </summary>
        private void OnDestroy() { foreach (Part p in parts) if (p.mesh) Destroy(p.mesh); }
        public void Charge(Vector3 d) { charge = Time.time; dir = d.normalized; }   // the dash started: tighten while it lasts
        /// <summary>
        /// Only the first End counts. Later calls cannot restart or stretch the fade, and the fade
        /// lasts at least 0.05s.
        /// </summary>
        public void End(float fadeSeconds = .35f) { if (end < 0f) { end = Time.time; endFade = Mathf.Max(.05f, fadeSeconds); } }
        public void Flare() { if (flareAt < 0f) flareAt = Time.time; }   // the finishing beat: a quick expand before the wreath releases
        void OnEnable() { live.Add(this); }
        void OnDisable() { live.Remove(this); }
        public static NightAura Find(CharacterBody b)
        {
            // Auras already fading are skipped, so a new dash gets a fresh wreath.
            foreach (NightAura n in live) if (n && n.body == b && n.end < 0f) return n;
            return null;
        }
        void LateUpdate()
        {
            if (!body) { Destroy(gameObject); return; }
            float livedFor = Time.time - born;   // grown in over the first .35s rather than popping in at full size
            // Any aura still alive after 4s starts its end fade, so it is always destroyed
            // eventually.
            if (livedFor > 4f) End();  // backstop
            // Ease-out growth: halfway through the 0.35s, at 0.175s, the wreath is already at 0.75
            // size.
            float growth = Mathf.Clamp01(livedFor / .35f); growth = 1f - (1f - growth) * (1f - growth);
            float fading = end < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - end) / endFade);
            if (end >= 0f && fading <= 0f) { Destroy(gameObject); return; }   // faded out, wreath done
            bool charging = charge >= 0f;
            Vector3 p = body.corePosition; transform.position = p;
            // Plane rotation: facing the dash direction, free spin about it
            Quaternion plane = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > .95f ? Vector3.forward : Vector3.up);
            // The wreath changes size as the dash charges, then expands when the dash finishes, before it releases.
            float tighten = charging ? 1.1f + .15f * Mathf.Clamp01((Time.time - charge) / .8f) : 1f;
            float flare = flareAt >= 0f ? 1f + .25f * Mathf.Clamp01((Time.time - flareAt) / .30f) : 1f;
            float spin = flareAt >= 0f ? 2.2f : (charging ? 1.4f : 1f);
            // While ending, the wreath swells up to 1.6 times as it fades.
            float wreathScale = WreathScale * growth * tighten * flare * (end >= 0f ? 1f + (1f - fading) * .6f : 1f);
            // Each wreath is generated around its own centre; rotating AND scaling with the pivot as the centre keeps that point fixed
            Vector3 wc = new Vector3(0f, 9.3f, 0f);
            Place(w1.t, plane * Quaternion.Euler(0f, 0f, livedFor * Spin * spin), wreathScale, wc, p);
            Place(w2.t, plane * Quaternion.Euler(0f, 0f, livedFor * Spin * spin), wreathScale * 1.01f, wc, p);
            Place(w3.t, plane * Quaternion.Euler(0f, 0f, -livedFor * Spin * .7f * spin + 30f), wreathScale * .7f, wc, p + dir * (charging ? 3.5f : 1.5f));
            // Two crescents behind the body, circling opposite each other
            for (int n = 0; n < 2; n++)
            {
                Transform f = (n == 0 ? c1 : c2).t;
                float a = livedFor * 300f + n * 180f; Quaternion q = plane * Quaternion.Euler(0f, 0f, a);
                f.localScale = Vector3.one * .55f * growth;
                f.SetPositionAndRotation(p + q * new Vector3(-9f, -8f, 0f) * .55f * growth - dir * 1.5f, q);
            }
            // Fade by distance from the camera, per vertex: every part of the mesh is weighted on its own world distance, so the closest part goes first.
            // Without a camera the reference is far above the body, so the wreath shows at full strength.
            Camera cam = Fx.Cam(); Vector3 cp = cam ? cam.transform.position : p + Vector3.up * 1000f;
            Shade(w1, .95f * fading, cp); Shade(w2, .70f * fading, cp); Shade(w3, .80f * fading, cp);
            Shade(c1, .95f * fading, cp); Shade(c2, .95f * fading, cp);
        }
        /// <summary>
        /// The mesh's own centre is offset by the scaled, rotated pivot, so that centre lands
        /// exactly on 'at' whatever the scale or angle.
        /// </summary>
        void Place(Transform t, Quaternion q, float s, Vector3 centre, Vector3 at) { t.localScale = Vector3.one * s; t.SetPositionAndRotation(at - q * (centre * s), q); }
        void Shade(Part p, float a, Vector3 cp)
        {
            if (p.mesh != null && p.v != null)
            {
                // Distances are compared squared, so the square root is taken only inside the fade
                // window. The window width is floored at 0.1.
                Matrix4x4 l = p.t.localToWorldMatrix; float invSpan = 1f / Mathf.Max(.1f, FadeFar - FadeNear), nearSq = FadeNear * FadeNear, farSq = FadeFar * FadeFar;
                for (int i = 0; i < p.v.Length; i++)
                {
                    float distSq = (l.MultiplyPoint3x4(p.v[i]) - cp).sqrMagnitude;
                    // The linear ramp is smoothstepped. With the fade window at 3 and 7, a vertex
                    // 5 away gets alpha 0.5 and one 4 away about 0.16.
                    float ramp = distSq >= farSq ? 1f : (distSq <= nearSq ? 0f : (Mathf.Sqrt(distSq) - FadeNear) * invSpan);
                    p.c[i] = new Color(p.tint.r, p.tint.g, p.tint.b, ramp * ramp * (3f - 2f * ramp));
                }
                p.mesh.colors = p.c;
            }
            mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, a * AuraAlpha));
            p.r.SetPropertyBlock(mpb);
        }
    }
    // Given a hold's button state and whether the buffered cast is past its buffer, answers whether to fire now: a release marks the click,
    // a press after a release fires, and a hold past the buffer fires once it has lasted HoldMin
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        /// <summary>
        /// Static, so the hold start is shared by every OneClick.
        /// </summary>
        private static float downSince;
        private bool released;
        /// <summary>
        /// Starts true so a button already held when the cast begins is not taken as a fresh press.
        /// </summary>
        private bool wasDown = true;
        /// <param name="chained">the cast arrived on the engine's buffer rather than on its own press</param>
        public OneClick(bool chained) { if (!chained) downSince = Time.fixedTime; }
        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }   // fresh hold, measured from now
            // After any release, the next tick with the button down fires.
            if (released) return true;
            // A continuous hold fires only when the buffer has passed and the hold has lasted
            // HoldMin, 0.22s by default.
            return pastBuffer && Time.fixedTime - downSince >= HoldMin;
        }
    }
    // Body stamp: the fixed time from which the primary may be cast again
    public sealed class M1Gate : MonoBehaviour
    {
        public float readyAt;
        /// <summary>
        /// The first stamp adds the component; later stamps overwrite readyAt.
        /// </summary>
        public static void Set(CharacterBody b, float fixedTime) { if (!b) return; (b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>()).readyAt = fixedTime; }
        /// <summary>
        /// A null body, or one never stamped, counts as open.
        /// </summary>
        public static bool Open(CharacterBody b) { M1Gate m = b ? b.GetComponent<M1Gate>() : null; return m == null || Time.fixedTime >= m.readyAt; }
    }
    // A skill def that also refuses execution while the body's M1Gate is closed
    public sealed class HandsSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot) && M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
    }
    // Crack decal: fades in over its first 0.05s and out over the last 2.5s of its life, then deactivates for reuse
    public sealed class CrackDecal : MonoBehaviour
    {
        public static float Life = 10f;
        public float born;
        private MeshRenderer mr;
        private MaterialPropertyBlock mpb;
        public void Begin()
        {
            born = Time.time; gameObject.SetActive(true);
            // Fetched once; a reused decal keeps the same renderer and block.
            if (!mr) { mr = GetComponent<MeshRenderer>(); mpb = new MaterialPropertyBlock(); }
            // Applies the tint at once, so the first frame already shows the right alpha.
            Update();
        }
        private void Update()
        {
            float a = Time.time - born;
            if (a > Life) { gameObject.SetActive(false); return; }
            // With Life 10, the decal is at full strength from 0.05s to 7.5s and at half strength
            // at 8.75s.
            float w = Mathf.Clamp01(a / 0.05f) * Mathf.Clamp01((Life - a) / 2.5f);
            mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, 0.95f * w));
            mr.SetPropertyBlock(mpb);
        }
    }
    // Pooled colliderless shape: one mesh playing one tween, deactivated and returned to the pool when the tween ends.
    // Parts are reused rather than destroyed, and the pool can be filled ahead of time with Warm
    public sealed class TweenShape : MonoBehaviour
    {
        public static int Live;
        private MeshFilter mf; private MeshRenderer mr; private MaterialPropertyBlock mpb;
        private float born, life, aIn, aOut, ease, spin;
        private Vector3 p0, p1, s0, s1;
        private Quaternion r0, r1;
        private Color c;
        private Vector2 tile = Vector2.one, scroll;
        private bool nearFade = true, noTint;
        public Transform follow; public Vector3 followOff;     // a live tween keeps its offset from this transform
        private int fadeAxis;   // 1: forward, 2: up, by axis alignment with the camera forward; 0: no fade
        private float fadeK;
        private static readonly List<TweenShape> pool = new List<TweenShape>();

        /// <summary>Fills the pool to at least n parts, so playback does not have to build one.</summary>
        public static void Warm(int n)
        {
            int have = 0;
            // Only surviving entries count toward n.
            foreach (var p in pool) if (p) have++;
            for (int i = have; i < n; i++)
            {
                // The part survives scene loads; entries destroyed anyway are pruned in Play.
                GameObject g = new GameObject("MightGuyTweenShape"); Object.DontDestroyOnLoad(g);
                TweenShape p = g.AddComponent<TweenShape>(); p.mf = g.AddComponent<MeshFilter>(); p.mr = g.AddComponent<MeshRenderer>();
                p.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; p.mr.receiveShadows = false;
                p.mpb = new MaterialPropertyBlock(); pool.Add(p); g.SetActive(false);
            }
        }
        public static TweenShape Play(Mesh mesh, Material m, Vector3 p0, Vector3 p1, Quaternion r0, Quaternion r1, Vector3 s0, Vector3 s1, Color c, float life, float aIn = .10f, float aOut = .50f, float ease = 2f, bool keepNear = false, bool noTint = false)
        {
            if (!mesh || !m) return null;
            TweenShape p = null;
            // Scanning backward allows removing destroyed entries mid-loop.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                if (!pool[i]) { pool.RemoveAt(i); continue; }
                if (!pool[i].gameObject.activeSelf) { p = pool[i]; break; }   // free, most recently added first
            }
            if (!p)
            {
                // Play returns null at this cap, and also for a missing mesh or material, so
                // callers must allow for null.
                if (pool.Count > 500) return null;   // a runaway caller's limit
                GameObject g = new GameObject("MightGuyTweenShape"); Object.DontDestroyOnLoad(g);
                p = g.AddComponent<TweenShape>(); p.mf = g.AddComponent<MeshFilter>(); p.mr = g.AddComponent<MeshRenderer>();
                p.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; p.mr.receiveShadows = false;
                p.mpb = new MaterialPropertyBlock(); pool.Add(p);
            }
            // A reused part carries no setting over from its last tween, so every setting is written even at its default
            p.fadeAxis = 0;
            p.mf.sharedMesh = mesh; p.mr.sharedMaterial = m;
            // Life is floored at 0.02 to keep the division in Tick finite.
            p.born = Time.time; p.life = Mathf.Max(.02f, life); p.p0 = p0; p.p1 = p1; p.r0 = r0; p.r1 = r1; p.s0 = s0; p.s1 = s1; p.c = c;
            p.aIn = aIn; p.aOut = aOut; p.ease = ease; p.spin = 0f; p.tile = Vector2.one; p.scroll = Vector2.zero; p.follow = null;
            p.nearFade = !keepNear; p.noTint = noTint;
            p.gameObject.SetActive(true); p.Tick();
            return p;
        }
        /// <summary>Alpha by where the shape's axis points relative to the camera: 1 when edge on, fading as the axis lines up with the view; k sets how quickly.</summary>
        public TweenShape EndOnFade(int axis, float k = 2.2f) { fadeAxis = axis; fadeK = k; Tick(); return this; }
        public static float EndOn(Vector3 axis, float k)
        {
            Camera c = Fx.Cam(); if (!c) return 1f;
            // Orientation alone, never distance
            return Mathf.Clamp01((1f - Mathf.Abs(Vector3.Dot(axis.normalized, c.transform.forward))) * k);
        }
        public TweenShape UV(Vector2 tiling, Vector2 scrollPerSecond) { tile = tiling; scroll = scrollPerSecond; Tick(); return this; }
        public TweenShape Delay(float s) { born += s; Tick(); return this; }     // start the tween this many seconds later
        /// <summary>Spins the shape about its own up axis at this rate.</summary>
        public TweenShape Spin(float degPerSecond) { spin = degPerSecond; return this; }
        public TweenShape Follow(Transform t, Vector3 off) { follow = t; followOff = off; Tick(); return this; }
        void LateUpdate() { Tick(); }
        void Tick()
        {
            float a = Time.time - born, u = Mathf.Clamp01(a / life);
            // This check comes first, while a negative age clamps u to 0, so a delayed part is
            // hidden rather than released.
            if (u >= 1f) { gameObject.SetActive(false); return; }   // the tween is spent, so the part goes back to the pool
            if (a < 0f) { transform.localScale = Vector3.zero; return; }   // delayed part: hidden until its start time
            // Ease-out curve: with ease 2, the halfway point u 0.5 gives e 0.75.
            float e = 1f - Mathf.Pow(1f - u, ease);
            Vector3 at = Vector3.LerpUnclamped(p0, p1, e);
            // When following, p0 is replaced by the followed point plus offset, and only the
            // p0-to-p1 displacement is kept.
            if (follow) at = follow.position + followOff + (p1 - p0) * e;   // the whole tween is carried with the followed transform
            transform.SetPositionAndRotation(at, Quaternion.Slerp(r0, r1, e) * Quaternion.AngleAxis(spin * a, Vector3.up));
            transform.localScale = Vector3.LerpUnclamped(s0, s1, e);
            // Alpha ramps in over the first aIn of life and out after aOut. With the defaults, u
            // 0.75 gives 0.5.
            float ae = (aIn > 0f && u < aIn ? u / aIn : 1f) * (u > aOut ? Mathf.Clamp01((1f - u) / Mathf.Max(0.01f, 1f - aOut)) : 1f);
            // Near fade: shapes dissolve before the camera instead of clipping, capped in size (see QuadAnim.NearFade)
            if (nearFade) { Camera cam = Fx.Cam(); if (cam) ae *= QuadAnim.NearFade(cam.transform.position, at, Mathf.Min(transform.localScale.x, 6f)); }
            if (fadeAxis != 0) ae *= EndOn(fadeAxis == 1 ? transform.forward : transform.up, fadeK);
            mpb.SetVector("_MainTex_ST", new Vector4(tile.x, tile.y, scroll.x * a, scroll.y * a));
            if (!noTint) mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, c.a * ae));   // noTint: texture art kept exactly as drawn
            mr.SetPropertyBlock(mpb);
            Live++;
        }
    }
}
