/*
 * Teleports the body along the aim ray after a short pose beat, then either settles or clings to
 * the surface it reached. On the authority, OnEnter runs Plan and EnemyDest to fill from, to,
 * normal, face and mode; OnSerialize sends these to other instances, which only resolve the
 * target. FixedUpdate blinks out through Vanishing at pre, then plays Arrival and, on the
 * authority, runs Move at pre + Vanish. Wall and ground arrivals switch to FlickerCling, which
 * holds the body until a jump, a skill handed over by FlickerInputs.Hand, or the ClingSeconds
 * clock ends it. Both states write follow-up windows into the per-body GuyDashMemory.
 */
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// Blink along the aim ray: to an enemy, onto a wall, onto the ground, or to a point in the air.
    /// Wall and ground arrivals hand over to FlickerCling; enemy and air arrivals settle and return to main.
    public sealed class BodyFlicker : BaseSkillState
    {
        /// <summary>
        /// Plan picks one of these, and it travels as a single byte; FixedUpdate, Move and Arrival
        /// branch on it.
        /// </summary>
        public const byte ModeEnemy = 0;
        public const byte ModeWall = 1;
        public const byte ModeGround = 2;
        // a point in the air along the aim ray
        public const byte ModeAir = 3;

        /// <summary>
        /// Set by the authority in OnEnter and sent in OnSerialize order; other instances read them
        /// instead of running Plan.
        /// </summary>
        public Vector3 from;
        public Vector3 to;
        public Vector3 normal;
        public Vector3 face;
        public byte mode;
        public HurtBoxReference targetRef;
        public bool fromGround;

        /// <summary>
        /// One-shot guards: arrived means Move ran (authority only), shown means Arrival played,
        /// vanished means Vanishing ran, so OnExit can finish whichever step did not happen.
        /// </summary>
        bool arrived, shown, vanished;
        float hideUntil;
        // brief pose beat before the blink: off a wall, off the ground, or in the air
        float pre;
        GuyForm form;
        HurtBox target;

        // the pre-pose action, ended by Vanishing()
        ActionPlay preAct;
        /// <summary>
        /// Captured before DetachForTeleport below, so the pre-pose can still be drawn against the
        /// old wall contact.
        /// </summary>
        bool preWall;
        Vector3 preN, preP;

        /// <summary>
        /// Gap between blinking out and arriving; on the authority it is also how long the visual
        /// stays hidden.
        /// </summary>
        public static float Vanish = 0.1f;
        public static float AirHold = 0.45f;
        public static float EnemySettle = 0.3f;
        public static float CamCutSeconds = 0f;
        public static bool CamTurnOn = true;
        /// <summary>
        /// Eighth is checked first, then Seventh; any other form uses the base reach.
        /// </summary>
        public static float Reach(GuyForm f) { return f == GuyForm.Eighth ? Tuning.FlickerReach8.Value : f == GuyForm.Seventh ? Tuning.FlickerReach7.Value : Tuning.FlickerReach.Value; }

        public override void OnEnter()
        {
            base.OnEnter();
            form = GuyGates.Form(characterBody);
            GuyFall.Protect(characterBody, 2.5f);
            // Clamped to 0–0.4 s, so a configured 0.6 gives 0.4, and zero or less makes Vanishing
            // run at once in OnEnter.
            pre = Mathf.Clamp(Tuning.FlickerPrePose.Value, 0f, 0.4f);
            var wr = GetComponent<WallRun>();
            // Read before the authority block detaches the wall run, while WallRun still reports
            // the contact.
            preWall = wr && wr.ViewRunning;
            if (preWall) { preN = wr.ViewNormal; preP = wr.ViewContact; }
            if (isAuthority)
            {
                Machines.StopWeapon(gameObject);
                GuyComboMemory.Reset(characterBody);                                  // a new flicker is gap 0
                if (wr) wr.DetachForTeleport();                           // M2 launches off a wall
                fromGround = characterMotor && characterMotor.isGrounded; // read BEFORE Plan ungrounds us
                // The core position, the same point Plan measures reach from.
                from = characterBody.corePosition;
                Plan();
                // face the destination from where you start
                if (characterDirection)
                {
                    var fl = Aim.Flat(to - from);
                    // Skipped for wall starts, where the cling visual sets its own forward from
                    // ClingFwd.
                    if (fl.sqrMagnitude > 0.01f && !preWall) characterDirection.forward = fl;
                }
            }
            else target = targetRef.ResolveHurtBox();
            var cv = CharVisual.Find(characterBody);
            if (cv && pre > 0f)
            {
                // clip + window per where you start: off the wall, from the ground, or airborne.
                // holdEnd so the pose reads through the blink.
                if (preWall)
                {
                    cv.Cling = true; cv.ClingNormal = preN; cv.ClingPoint = preP;
                    var pf = Vector3.ProjectOnPlane(Vector3.up, preN);
                    // World up slid onto the wall plane, i.e. up along the wall; world up is the
                    // fallback when that projection is near zero.
                    cv.ClingFwd = pf.sqrMagnitude > 0.01f ? pf.normalized : Vector3.up;
                    // Each clip runs for a fraction of pre: with pre 0.3, the wall and air clips
                    // take 0.18 s and the ground clip 0.21 s.
                    preAct = new ActionPlay { clip = "lan0", startF = 2f, endF = 5f, duration = pre * 0.6f, holdEnd = true };
                }
                else if (fromGround || (characterMotor && characterMotor.isGrounded))
                    preAct = new ActionPlay { clip = "skl1_atk1", startF = 64f, endF = 69f, duration = pre * 0.7f, holdEnd = true };
                else
                    preAct = new ActionPlay { clip = "jmp1", startF = 3f, endF = 5f, duration = pre * 0.6f, holdEnd = true };
                cv.PlayAction(preAct);
            }
            Snd.Sfx("SwingS", gameObject);
            // With no pose beat there is nothing to wait for, so the blink happens on entry.
            if (pre <= 0f) Vanishing();
            Plugin.Log.LogInfo("MIGHTGUY_FLICKER mode=" + mode + " d=" + (to - from).magnitude.ToString("0.0") + " form=" + form
                + " auth=" + isAuthority + " pre=" + pre.ToString("0.00") + (preWall ? " wall" : fromGround ? " ground" : " air")
                + " target=" + (target && target.healthComponent && target.healthComponent.body ? target.healthComponent.body.name : "-"));
        }

        // Blink out after the pre-pose beat, not the instant the state enters.
        void Vanishing()
        {
            // FixedUpdate and OnExit can both call this, and the effects must fire only once.
            if (vanished) return;
            vanished = true;
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                if (preAct != null) cv.EndAction(preAct);
                preAct = null;
                if (preWall) cv.Cling = false;
            }
            GuyFx.Afterimage(characterBody, form, .3f);
            // the planned origin when known; otherwise where this instance stands
            Vector3 localFrom = isAuthority || from.sqrMagnitude > 0.01f ? from : characterBody.corePosition;
            GuyFx.FlickerVanish(localFrom, to - localFrom, form,
                preWall ? preP : characterBody.footPosition, fromGround || preWall);
            // Only ground starts in the Seventh form or beyond crack the floor, with a larger
            // crack in the Eighth.
            if (fromGround && form >= GuyForm.Seventh)
                GuyFx.Crack(characterBody.footPosition, Vector3.up, form == GuyForm.Eighth ? 6.5f : 4.2f);
            // Other instances hide for a fixed 0.45 s; OnExit clamps the hide back to hideUntil.
            hideUntil = Time.time + (isAuthority ? Vanish : 0.45f);
            if (cv) cv.HideUntil = hideUntil;
            Snd.Sfx("Dash", gameObject);
        }

        void Plan()
        {
            var aim = GetAimRay();
            float reach = Reach(form);
            Vector3 bodyHere = characterBody.corePosition;
            // reach is measured from the body's core, not the aim origin
            float back = Mathf.Max(0f, Vector3.Dot(bodyHere - aim.origin, aim.direction));
            float travel = reach + back;
            float cap = travel;

            RaycastHit wallHit = default;
            bool hitWall = false;
            // the crosshair's own ray: world geometry in front stops the blink first
            foreach (var rh in Physics.RaycastAll(aim, travel, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if (rh.distance > back - 0.3f && rh.distance < cap) { cap = rh.distance; wallHit = rh; hitWall = true; }

            HurtBox best = null; float bestD = float.MaxValue;
            // A 1.6 m sphere cast 1 m past the wall stop, so an enemy standing at the wall still
            // counts; only hurtboxes that Combat.Target accepts are kept.
            foreach (var rh in Physics.SphereCastAll(aim, 1.6f, cap + 1f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hb = rh.collider ? rh.collider.GetComponent<HurtBox>() : null;
                if (!Combat.Target(hb, characterBody)) continue;
                // SphereCastAll reports distance 0 for colliders overlapping at the start, so
                // their distance is measured by projecting the hurtbox position onto the ray.
                float td = rh.distance > 0f ? rh.distance
                    : Vector3.Dot(hb.transform.position - aim.origin, aim.direction);
                if (td < back - 0.5f || td >= bestD) continue;  // behind your own centre is no anchor
                bestD = td; best = hb;
            }
            if (best)
                Plugin.Log.LogInfo("MIGHTGUY_FLICKER plan target=" + (best.healthComponent && best.healthComponent.body ? best.healthComponent.body.name : best.name)
                    + " at " + (bestD - back).ToString("0.0") + " m (world " + (cap - back).ToString("0.0") + ")");
            // EnemyDest returns true on every path, so any accepted target takes priority over the
            // wall hit.
            if (best && EnemyDest(best, out to, out face))
            { mode = ModeEnemy; target = best; targetRef = HurtBoxReference.FromHurtBox(best); normal = Vector3.up; return; }

            if (hitWall)
            {
                normal = wallHit.normal;
                // A normal with y above 0.62 (a slope under about 52°) counts as ground.
                if (normal.y > .62f) { mode = ModeGround; to = wallHit.point; face = Aim.Flat(aim.direction); return; }
                // Normals with y between -0.5 and 0.62 are walls, including some overhangs;
                // anything steeper downward falls through to the ceiling case.
                if (normal.y > -0.5f)
                {
                    mode = ModeWall; to = wallHit.point;
                    var into = Vector3.ProjectOnPlane(aim.direction, normal);
                    var cf = Vector3.ProjectOnPlane(Vector3.up, normal);
                    // The facing points up the wall plane; the later choices are fallbacks for a
                    // near-zero projection.
                    face = cf.sqrMagnitude > 0.01f ? cf.normalized : into.sqrMagnitude > 0.01f ? into.normalized : Vector3.up;
                    return;
                }
                // an overhang: stop just off it in the air
                mode = ModeAir; to = wallHit.point + wallHit.normal * 1.3f; face = Aim.Flat(aim.direction); normal = Vector3.up;
                return;
            }
            // nothing in range — aim at the far end of the reach
            mode = ModeAir; to = aim.GetPoint(travel); face = Aim.Flat(aim.direction); normal = Vector3.up;
            // If the far point sits within 0.6 m of geometry, it is pulled back 2 m, but never
            // closer than 2 m ahead of the core: travel 23 with back 3 gives 21, while travel 4
            // gives 5.
            if (Physics.CheckSphere(to, .6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to = aim.GetPoint(Mathf.Max(back + 2f, travel - 2f));
        }

        // Enemy arrival: behind him on his level when there is floor; above him or in the air when he flies.
        bool EnemyDest(HurtBox h, out Vector3 core, out Vector3 facing)
        {
            var b = h.healthComponent ? h.healthComponent.body : null;
            Vector3 c = b ? b.corePosition : h.transform.position;
            // Radius clamped to 0.4–6 m; a hurtbox with no body uses 1 m.
            float crad = b ? Mathf.Clamp(b.radius, .4f, 6f) : 1f;
            Vector3 dir = c - characterBody.corePosition; dir.y = 0f;
            // A flat direction from this body to the target; when the target is straight above or
            // below, the flattened aim is used instead.
            dir = dir.sqrMagnitude > .01f ? dir.normalized : Aim.Flat(GetAimRay().direction);
            // Treated as airborne when the body has no motor, or when it is ungrounded with no
            // floor within 4 m below its core.
            bool sky = b && (!b.characterMotor || (b.characterMotor && !b.characterMotor.isGrounded && !Physics.Raycast(c, Vector3.down, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)));
            // A target of radius 1 gives a 2.3 m standoff.
            float standoff = crad + 1.3f;
            float myPivot = characterBody.corePosition.y - characterBody.footPosition.y; // arrive: feet meet theirs
            float targetFeet = b ? b.footPosition.y : c.y - 1f;
            // behind first, then rings at 45/90/135 degrees off it, with the over-the-top spot in between
            foreach (var ang in new float[] { 0f, 45f, -45f, 90f, -90f, 999f, 135f, -135f })
            {
                // The sentinel 999 places the over-the-top spot between the 90° and 135° rings.
                bool topPick = ang > 900f;               // 'over him' fallback, not an angle
                Vector3 cand = topPick ? dir
                    : Quaternion.AngleAxis(ang, Vector3.up) * dir;
                // The top spot sits crad + 1.6 m above the core, nudged half a radius to the far
                // side; ring spots sit on the standoff circle, with 0° directly beyond the target
                // as seen from here.
                Vector3 p = topPick ? c + Vector3.up * (crad + 1.6f) + dir * (crad * .5f)
                                    : c + cand * standoff;
                // Facing points back from the spot toward the target.
                facing = -cand;
                if (sky || topPick)
                {
                    // An air spot needs 0.7 m of clearance and a clear line back to the target's
                    // core.
                    if (!Physics.CheckSphere(p, .7f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && !Physics.Linecast(c, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        core = p;
                        if (topPick) Plugin.Log.LogInfo("MIGHTGUY_FLICKER behind: above the target");
                        return true;
                    }
                }
                else
                {
                    RaycastHit rs;
                    // Casts 14 m down from 4 m above the higher of the two feet, and accepts only
                    // walkable floor (normal y ≥ 0.5) within 5 m of the target's feet.
                    if (Physics.Raycast(new Vector3(p.x, Mathf.Max(targetFeet, characterBody.footPosition.y) + 4f, p.z), Vector3.down, out rs, 14f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && rs.normal.y >= 0.5f
                        && Mathf.Abs(rs.point.y - targetFeet) <= 5f)
                    {
                        Vector3 cp = rs.point; Vector3 cpiv = cp + Vector3.up * myPivot;
                        // The capsule checks head room 1–1.7 m above the floor; the linecast
                        // rejects spots with a wall between them and the target.
                        if (!Physics.CheckCapsule(cp + Vector3.up * 1f, cp + Vector3.up * 1.7f, .4f,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                            && !Physics.Linecast(c + Vector3.up * .3f, cpiv + Vector3.up * .5f,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        { core = cpiv; return true; }
                    }
                }
            }
            // no clear spot: the direct one, put on the floor below it when there is one
            {
                // The fallback ignores clearance: it uses the floor below when found, otherwise a
                // height no lower than the target's core.
                var p = c + dir * standoff;
                facing = -dir;
                if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var fl, 14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    p = fl.point + Vector3.up * myPivot; // land feet meet theirs
                else p.y = Mathf.Max(p.y, c.y);
                core = p;
                Plugin.Log.LogInfo("MIGHTGUY_FLICKER behind: no clear spot, using the direct one");
                return true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Timeline with pre 0.2: blink out at 0.2, arrival effects and the move at 0.3.
            if (!vanished && fixedAge >= pre) Vanishing();
            // Runs on every instance, so the arrival effects play everywhere.
            if (!shown && fixedAge >= pre + Vanish) { shown = true; Arrival(); }
            if (isAuthority && characterMotor)
            {
                // M2 pressed or held during the pre-pose is buffered for after arrival
                if (fixedAge < pre && inputBank)
                {
                    // The buffer lasts until 0.3 s after the expected arrival.
                    if (inputBank.skill2.justPressed || inputBank.skill2.down)
                        GuyDashMemory.For(characterBody).m2Buffer = Time.time + pre + Vanish + .3f;
                }
                if (!arrived && fixedAge >= pre + Vanish)
                { arrived = true; Move(); }
                if (!arrived)
                {
                    // Frozen until arrival; an airborne start is kept ungrounded during the pose.
                    characterMotor.velocity = Vector3.zero;
                    // airborne start — hold the air until the blink
                    if (fixedAge < pre && !fromGround) characterMotor.Motor.ForceUnground(.1f);
                }
                else if (outer.nextState == null)
                {
                    // An input handoff ends the state itself; otherwise enemy and air arrivals
                    // settle on a timer.
                    if (FlickerInputs.Hand(this, inputBank, skillLocator)) { }
                    else if (mode == ModeEnemy || mode == ModeAir)
                    {
                        bool airborne = mode == ModeEnemy && !characterMotor.isGrounded;
                        if (airborne)
                            characterMotor.velocity = new Vector3(0f, Mathf.Max(characterMotor.velocity.y, -1f) * .5f, 0f);
                        // Enemy arrivals in the air leave after AirHold, on the ground after
                        // EnemySettle, and air arrivals after 0.05 s.
                        if (fixedAge >= pre + Vanish + (airborne ? AirHold : mode == ModeEnemy ? EnemySettle : .05f))
                            outer.SetNextStateToMain();
                    }
                }
            }
        }

        void Move()
        {
            Vector3 dest = to;
            // Ground arrivals lift the core by the core-to-feet height plus 0.05 m; wall arrivals
            // stand 0.78 m off the wall.
            if (mode == ModeGround)
                dest = to + Vector3.up * (characterBody.corePosition.y - characterBody.footPosition.y) + normal * .05f;
            else if (mode == ModeWall) dest = to + normal * .78f;
            // the destination is a core position; the motor moves the transform, so carry the offset
            var coreOffset = transform.position - characterBody.corePosition;
            characterMotor.Motor.SetPosition(dest + coreOffset, true);
            characterMotor.velocity = Vector3.zero;
            characterMotor.moveDirection = Vector3.zero;
            if (mode == ModeWall || mode == ModeEnemy || mode == ModeAir) characterMotor.Motor.ForceUnground(.1f);
            if (characterDirection)
                characterDirection.forward = Aim.Flat(face.sqrMagnitude > .01f ? (mode == ModeWall ? GetAimRay().direction : face) : transform.forward);
            var mem = GuyDashMemory.For(characterBody);
            if (mode == ModeEnemy)
            {
                // the follow-up window with this target, and the camera turned toward him
                mem.flickerUntil = Time.time + Tuning.FlickerWindow.Value;
                mem.flickerTarget = target; mem.surface = false;
                if (CamTurnOn) GuyCamTurn.Turn(characterBody, (face + Vector3.down * .2f).normalized, CamCutSeconds);
            }
            else if (mode == ModeAir)
            {
                // a bare point: a short window with no target
                mem.flickerUntil = Time.time + .35f; mem.flickerTarget = null; mem.surface = false;
            }
            if (mode == ModeWall || mode == ModeGround)
                outer.SetNextState(new FlickerCling { contact = to, normal = mode == ModeGround ? Vector3.up : normal, face = face, ground = mode == ModeGround });
        }

        void Arrival()
        {
            // The appear effect is drawn 0.9 m off a wall, 1 m above a ground point, or at the
            // destination itself.
            GuyFx.FlickerAppear(mode == ModeWall ? to + normal * .9f
                : mode == ModeGround ? to + Vector3.up * 1f : to, to - from, form, to,
                mode == ModeWall || mode == ModeGround);
            if (form >= GuyForm.Seventh)
            {
                if (mode == ModeWall || mode == ModeGround)
                    GuyFx.Crack(to, mode == ModeGround ? Vector3.up : normal, form == GuyForm.Eighth ? 5f : 3.4f);
            }
            Snd.Sfx("SekizoPunch", gameObject);
        }

        public override void OnExit()
        {
            // If the state is cut short, it still blinks out and moves, so the body never stays
            // frozen at the start.
            if (!vanished) Vanishing();
            if (isAuthority && !arrived && characterMotor)
            { arrived = true; Move(); }
            var cv = CharVisual.Find(characterBody);
            if (cv && !(outer.nextState is FlickerCling))
                cv.HideUntil = Mathf.Min(cv.HideUntil, isAuthority ? Time.time : hideUntil);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        { return fixedAge < pre + Vanish ? InterruptPriority.Death : InterruptPriority.Skill; }
        /// <summary>
        /// The write order must match OnDeserialize field for field.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(from); w.Write(to); w.Write(normal); w.Write(face); w.Write(mode); w.Write(fromGround); w.Write(targetRef); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); from = r.ReadVector3(); to = r.ReadVector3(); normal = r.ReadVector3(); face = r.ReadVector3(); mode = r.ReadByte(); fromGround = r.ReadBoolean(); targetRef = r.ReadHurtBoxReference(); }
    }

    /// Wall or ground hold after a body flicker. Jump launches off (along the wall normal or straight up),
    /// skill inputs hand over through FlickerInputs, and the hold ends by itself after ClingSeconds.
    public sealed class FlickerCling : BaseSkillState
    {
        public Vector3 contact;
        public Vector3 normal;
        public Vector3 face;
        public bool ground;
        ActionPlay act;
        /// <summary>
        /// The wall position the cling spring pulls back to.
        /// </summary>
        Vector3 hold;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 2.5f);
            hold = transform.position;
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                cv.Cling = true; cv.ClingNormal = normal; cv.ClingPoint = contact; cv.ClingFwd = face;
                act = new ActionPlay { clip = "lan0", startF = 2f, endF = 5f, duration = .08f, holdEnd = true };
                cv.PlayAction(act);
            }
            var mem = GuyDashMemory.For(characterBody);
            mem.flickerUntil = Time.time + Tuning.ClingSeconds.Value + .1f;   // stays armed through the cling window
            // Marks a surface hold, with no enemy target.
            mem.surface = true; mem.surfaceNormal = normal; mem.surfacePoint = contact; mem.flickerTarget = null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority drives movement and input.
            if (!isAuthority || !characterMotor) return;
            // wall: stay glued to the contact point; ground: no rising, rest where you landed
            if (!ground) { characterMotor.Motor.ForceUnground(.1f); characterMotor.velocity = (hold - transform.position) * 12f; }
            else characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            characterMotor.moveDirection = Vector3.zero;
            if (inputBank.jump.justPressed)
            {
                // jump off: along the normal from a wall, straight up from the ground
                if (!ground)
                {
                    characterMotor.Motor.ForceUnground(.1f);
                    // A wall jump is 9 m/s along the normal plus 11 m/s up.
                    characterMotor.velocity = normal * 9f + Vector3.up * 11f;
                }
                else
                {
                    characterMotor.Motor.ForceUnground(.1f);
                    characterMotor.velocity = Vector3.up * characterBody.jumpPower;
                }
                outer.SetNextStateToMain();
                return;
            }
            // A skill handoff takes precedence over the timeout.
            if (FlickerInputs.Hand(this, inputBank, skillLocator)) return;
            // the hold lapses by the clock
            if (fixedAge >= Tuning.ClingSeconds.Value)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var cv = CharVisual.Find(characterBody);
            if (cv) { cv.Cling = false; if (act != null) cv.EndAction(act); }
            var mem = GuyDashMemory.For(characterBody);
            if (!(outer.nextState is DynamicEntry))
                mem.flickerUntil = Mathf.Min(mem.flickerUntil, Time.time + .2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
        /// <summary>
        /// The write order must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(contact); w.Write(normal); w.Write(face); w.Write(ground); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); contact = r.ReadVector3(); normal = r.ReadVector3(); face = r.ReadVector3(); ground = r.ReadBoolean(); }
    }

    /// Follow-up handoff out of a flicker: M2 (pressed, held or buffered), then M4, then M1 back to main.
    internal static class FlickerInputs
    {
        /// <summary>
        /// Returns true once it has acted. The order is M2 (pressed, held or buffered), then M4 on
        /// press, then M1 held.
        /// </summary>
        public static bool Hand(BaseSkillState s, InputBankTest ib, SkillLocator sl)
        {
            if (!ib || !sl) return false;
            var body = s.outer ? s.outer.GetComponent<CharacterBody>() : null;
            var mem = body ? GuyDashMemory.For(body) : null;
            bool buffered = mem && Time.time < mem.m2Buffer;
            // If M2 is not ready, the check falls through to M4 and M1.
            if ((ib.skill2.justPressed || ib.skill2.down || buffered) && sl.secondary && sl.secondary.ExecuteIfReady())
            {
                // Clears the buffer so one buffered press fires at most once.
                if (mem) mem.m2Buffer = -9f;
                return true;
            }
            if (ib.skill4.justPressed && sl.special && sl.special.ExecuteIfReady()) return true;
            if (ib.skill1.down)
            {
                // The state is set to main before the primary skill is executed.
                s.outer.SetNextStateToMain();
                if (sl.primary) sl.primary.ExecuteIfReady();
                return true;
            }
            return false;
        }
    }
}
