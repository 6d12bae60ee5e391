using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>
    /// Per-body motion view. The owner reads the motor directly; elsewhere velocity and jumps are
    /// estimated from the transform's movement each physics tick.
    /// </summary>
    public sealed class MightGuyRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// Makes every instance act as remote, even on the owner.
        /// </summary>
        public static bool ForceRemote;

        CharacterBody body;
        CharacterMotor motor;
        Vector3 lastPosition;
        bool primed;
        Vector3 raw;
        Vector3 smooth;
        public int JumpCount { get; private set; }
        public int JumpSerial { get; private set; }
        public float LastJumpAt => lastJumpAt;

        /// <summary>
        /// Returns the existing component or adds one; null for a missing or destroyed body.
        /// </summary>
        public static MightGuyRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var existing = b.GetComponent<MightGuyRemoteMotion>();
            return existing ? existing : b.gameObject.AddComponent<MightGuyRemoteMotion>();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        /// <summary>
        /// Uses the motor's authority when there is a motor, else the body's.
        /// </summary>
        public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
        public bool Remote => ForceRemote || !Owner;
        public Vector3 Velocity => Remote ? smooth : (motor ? motor.velocity : Vector3.zero);
        public Vector3 RawVelocity => Remote ? raw : (motor ? motor.velocity : Vector3.zero);

        /// <summary>
        /// Without a motor, grounding is a world-only raycast starting 0.30 above the feet and
        /// reaching 0.55, so ground up to 0.25 below the feet counts.
        /// </summary>
        public bool Grounded => motor ? motor.isGrounded : Probe();
        public int Jumps => Remote ? JumpCount : (motor ? motor.jumpCount : 0);
        public bool Sprinting => body && body.isSprinting;

        bool Probe() => body && Physics.Raycast(body.footPosition + Vector3.up * 0.30f, Vector3.down,
            0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        // Velocity is sampled in FixedUpdate so the jump count is independent of
        // the frame rate.
        readonly float[] recentVy = new float[8];
        float lastJumpAt = -10f;
        bool wasGrounded = true;

        /// <summary>
        /// Re-enabling discards the stored position, so the gap while disabled is not read as one
        /// huge step.
        /// </summary>
        void OnEnable() { primed = false; }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            Vector3 p = transform.position;
            if (!primed)
            {
                primed = true;
                lastPosition = p;
                raw = smooth = Vector3.zero;
                return;
            }
            // Finite difference over one tick: a 0.3 m move at a 0.02 s step reads as 15 m/s.
            Vector3 now = (p - lastPosition) / dt;
            lastPosition = p;
            // Anything faster than 150 m/s is taken as a teleport and
            // zeroes both velocities instead of feeding the smoothing.
            if (now.sqrMagnitude > 150f * 150f)
            {
                raw = smooth = Vector3.zero;
                return;
            }
            raw = now;
            // Smooths out the stair-step of the position stream; on landing the
            // y channel snaps to the raw value.
            smooth = Vector3.Lerp(smooth, now, 1f - Mathf.Exp(-dt * 22f));
            bool g = Grounded;
            if (g && !wasGrounded) smooth.y = now.y;
            wasGrounded = g;
            // Lowest vertical speed among the last eight samples, taken before the current one is
            // stored.
            float min = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++) min = Mathf.Min(min, recentVy[i]);
            if (g)
            {
                // The count clears only once 0.20 s have passed since the last detected jump, so
                // ground contact during takeoff does not erase it.
                if (Time.time - lastJumpAt > 0.20f) JumpCount = 0;
            }
            else if (now.y > 2f && now.y - min > 7f && Time.time - lastJumpAt > 0.25f)
            {
                // A jump counts when rising faster than 2 m/s, having gained more than 7 m/s over
                // the last eight ticks, at least 0.25 s after the previous one.
                JumpCount++;
                // JumpSerial only ever increases, so readers can spot a new jump even after
                // JumpCount resets.
                JumpSerial++;
                lastJumpAt = Time.time;
                // the rising edge that counted this jump must not count again
                // while it is still inside the ring
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = now.y;
            }
            // Stored after the test, so the current sample never compares against itself.
            recentVy[recentAt] = now.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
        int recentAt;
    }

    /// <summary>
    /// Per-body state shared between the dash states and kept across them.
    /// </summary>
    public sealed class GuyDashMemory : MonoBehaviour
    {
        public int airStepsLeft;
        /// <summary>
        /// -9 keeps the time-based windows closed until first set.
        /// </summary>
        public float lastStepEnd = -9f;
        public bool running;
        public Vector3 runVel;
        public int plantSerial;
        public LayerMask savedLayers;
        public float flickerUntil = -9f;
        public HurtBox flickerTarget;
        public bool surface;
        public Vector3 surfaceNormal;
        public Vector3 surfacePoint;
        public float m2Buffer = -9f;

        public static GuyDashMemory For(CharacterBody b) =>
            b.GetComponent<GuyDashMemory>() ?? b.gameObject.AddComponent<GuyDashMemory>();

        /// <summary>
        /// True during a run, for HurricaneWindow seconds after a step ends, or until flickerUntil.
        /// For adds the component when missing, so even this query can attach one.
        /// </summary>
        public static bool InWindow(CharacterBody b) =>
            b && (For(b).running
            || Time.time - For(b).lastStepEnd <= Tuning.HurricaneWindow.Value
            || Time.time < For(b).flickerUntil);
    }

    // Suppresses fall damage for a while; the protection only ends once the body
    // is back on the ground.
    public sealed class GuyFall : MonoBehaviour
    {
        CharacterBody b;
        float until;
        bool protecting, hadFlag;

        public static void Protect(CharacterBody body, float seconds)
        {
            if (!body) return;
            var f = body.GetComponent<GuyFall>() ?? body.gameObject.AddComponent<GuyFall>();
            f.b = body;
            // Extends the deadline and never shortens it, in fixed time to match FixedUpdate.
            f.until = Mathf.Max(f.until, Time.fixedTime + seconds);
            // The prior flag is captured only on the first call of a protection span, so later
            // calls never record the flag this class set itself.
            if (!f.protecting)
            {
                f.hadFlag = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
                body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                f.protecting = true;
            }
        }

        void FixedUpdate()
        {
            if (!protecting || !b) return;
            // A body without a motor counts as airborne.
            bool g = b.characterMotor && b.characterMotor.isGrounded;
            if (Time.fixedTime > until && g)
            {
                // Cleared only if the body did not already have the flag before protection began.
                if (!hadFlag) b.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                protecting = false;
                return;
            }
            // Never let the protection expire while the body is still falling:
            // keep pushing it forward until it lands
            if (!g && Time.fixedTime > until) until = Time.fixedTime + 0.1f;
        }
    }

    /// <summary>
    /// Wall run, on the body. In the air against a wall (world layer), with move input along it, he
    /// runs along the wall instead of falling, at WallSpeed scaled by his movement speed. His travel
    /// is the move input, its forward part pitched with the aim, projected onto the wall; it may point
    /// down to WallMinimumAngle below the wall's horizontal tangent, and steeper downward input lets
    /// go. With no input along the wall he stands on it. Landing, a jump (his kick off the wall), a
    /// flicker or any state other than his main one let go as well.
    /// The authority drives the motor. The View* values describe the run for CharVisual on every
    /// copy: the authority's come from its own run, the others' are read from the body's motion.
    /// It runs after the states (order 0), which set the motor first, and before the character
    /// motor (order 100), which then moves him by what the wall run left in it.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class WallRun : MonoBehaviour
    {
        public bool ViewRunning, ViewStanding;
        public Vector3 ViewTravel, ViewNormal, ViewContact;

        /// <summary>
        /// How far past his capsule the casts reach: to take hold of a wall, and to stay on it.
        /// </summary>
        public static float GrabReach = 0.4f, HoldReach = 0.7f;
        /// <summary>
        /// Input along the wall under StandInput (of a full stick) stands on it. Copies that read
        /// the motion count a speed along the wall under StandSpeed (m/s) as standing.
        /// </summary>
        public static float StandInput = 0.2f, StandSpeed = 1f;
        /// <summary>
        /// The kick off the wall, as FlickerCling's jump off a wall: out along the normal and up.
        /// </summary>
        public static float KickOut = 9f, KickUp = 11f;

        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        EntityStateMachine machine;
        bool running;
        float lastVy, fallAccel;

        /// <summary>
        /// Nothing to hook: each body carries its own component, and the main state asks OwnsJump.
        /// The settings it runs by are logged once.
        /// </summary>
        public static void Install()
        {
            Plugin.Log.LogInfo("MIGHTGUY_WALLRUN speed=" + Tuning.WallSpeed.Value + " minAngle=" + Tuning.WallMinimumAngle.Value);
        }

        /// <summary>
        /// While the wall holds him the jump press is the wall run's: it kicks him off the wall.
        /// </summary>
        public bool OwnsJump() => running;

        /// <summary>
        /// The flicker lets go of the wall before it moves him.
        /// </summary>
        public void DetachForTeleport()
        {
            if (running) LetGo("flicker");
        }

        void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!body) return;
            if (!motor) motor = GetComponent<CharacterMotor>();
            if (!input) input = GetComponent<InputBankTest>();
            if (!machine) machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            var view = MightGuyRemoteMotion.For(body);
            if (view && view.Owner && motor && input) Drive();
            else Watch();
        }

        /// <summary>
        /// The authority: takes hold, runs, stands, kicks off or lets go, and drives the motor.
        /// </summary>
        void Drive()
        {
            // Landing, or a state that moves him itself (a skill, a flicker, death), ends the run.
            if (motor.isGrounded || (machine && !machine.IsInMainState()))
            {
                if (running) LetGo(motor.isGrounded ? "landed" : "state");
                return;
            }
            RaycastHit hit;
            bool grabbing = !running;
            if (grabbing)
            {
                // He takes hold only once he is not rising, so a jump beside a wall keeps its
                // height, and only of a wall close by toward his move input or to either side of it.
                Vector3 toward = input.moveVector; toward.y = 0f;
                if (motor.velocity.y > 0f || toward.sqrMagnitude < StandInput * StandInput) return;
                Vector3 side = Vector3.Cross(Vector3.up, toward);
                if (!Cast(toward, GrabReach, out hit) && !Cast(side, GrabReach, out hit) && !Cast(-side, GrabReach, out hit)) return;
            }
            else
            {
                // Held: the wall he is on, cast for square to it. Running off its end or over its
                // top lets go.
                if (!Cast(-ViewNormal, HoldReach, out hit)) { LetGo("off the wall"); return; }
                if (input.jump.justPressed) { Kick(hit.normal); return; }
            }
            Vector3 n = hit.normal;
            Vector3 along = Vector3.ProjectOnPlane(Intent(), n);
            bool standing = along.magnitude < StandInput;
            // Taking hold needs input along the wall; once held, no input stands on it.
            if (grabbing && standing) return;
            if (!standing && Elevation(along, n) < Tuning.WallMinimumAngle.Value)
            {
                if (running) LetGo("downward input");
                return;
            }
            ViewTravel = standing ? Tangent(ViewTravel, n) : along.normalized;
            float speed = Tuning.WallSpeed.Value * (body.baseMoveSpeed > 0.01f ? body.moveSpeed / body.baseMoveSpeed : 1f);
            Vector3 v = standing ? Vector3.zero : ViewTravel * speed;
            // Held, he is kept to the wall: a gap past his capsule closes by a fifth each step, so
            // the pull never carries him into the wall. The grab's cast ran along his input, not
            // square to the wall, so its distance is not the gap.
            if (!grabbing) v -= n * (Mathf.Max(0f, Gap(hit)) * 0.2f / Mathf.Max(0.001f, Time.fixedDeltaTime));
            // The motor adds one step of gravity after this, which is taken back here.
            v -= Physics.gravity * Time.fixedDeltaTime;
            motor.velocity = v;
            // Air control then steers toward what he already moves at. walkSpeed is floored at 1 to
            // keep the division finite.
            motor.moveDirection = new Vector3(v.x, 0f, v.z) / Mathf.Max(1f, motor.walkSpeed);
            View(standing, n, hit.point);
            if (grabbing)
            {
                running = true;
                Plugin.Log.LogInfo("MIGHTGUY_WALLRUN hold normal=" + n.ToString("0.00") + " travel=" + ViewTravel.ToString("0.00")
                    + " speed=" + speed.ToString("0.0"));
            }
        }

        /// <summary>
        /// Other copies: on a wall when airborne in his main state, not falling as freely as
        /// gravity would take him, beside a wall, and not travelling down it more steeply than the
        /// setting allows.
        /// </summary>
        void Watch()
        {
            var motion = MightGuyRemoteMotion.For(body);
            Vector3 vel = motion ? motion.Velocity : Vector3.zero;
            float dt = Time.fixedDeltaTime;
            // His vertical acceleration, smoothed at rate 10: about -30 in a free fall, near 0 while
            // a wall holds him.
            if (dt > 0f) fallAccel = Mathf.Lerp(fallAccel, (vel.y - lastVy) / dt, 1f - Mathf.Exp(-dt * 10f));
            lastVy = vel.y;
            if (!motion || motion.Grounded || (machine && !machine.IsInMainState()) || fallAccel < Physics.gravity.y * 0.4f)
            {
                ViewRunning = ViewStanding = false;
                return;
            }
            // The wall: the one he was on, else ahead of his facing or to either side of his travel.
            Vector3 side = Vector3.Cross(Vector3.up, new Vector3(vel.x, 0f, vel.z));
            RaycastHit hit;
            bool found = (ViewRunning && Cast(-ViewNormal, HoldReach, out hit))
                || Cast(Facing(), GrabReach, out hit) || Cast(side, GrabReach, out hit) || Cast(-side, GrabReach, out hit);
            if (!found)
            {
                ViewRunning = ViewStanding = false;
                return;
            }
            Vector3 n = hit.normal;
            Vector3 along = Vector3.ProjectOnPlane(vel, n);
            bool standing = along.magnitude < StandSpeed;
            if (!standing && Elevation(along, n) < Tuning.WallMinimumAngle.Value)
            {
                ViewRunning = ViewStanding = false;
                return;
            }
            ViewTravel = standing ? Tangent(ViewTravel, n) : along.normalized;
            View(standing, n, hit.point);
        }

        void View(bool standing, Vector3 n, Vector3 contact)
        {
            ViewRunning = true;
            ViewStanding = standing;
            ViewNormal = n;
            ViewContact = contact;
        }

        void Kick(Vector3 n)
        {
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            motor.velocity = n * KickOut + Vector3.up * KickUp;
            LetGo("jump");
        }

        void LetGo(string why)
        {
            running = false;
            ViewRunning = ViewStanding = false;
            Plugin.Log.LogInfo("MIGHTGUY_WALLRUN let go (" + why + ")");
        }

        /// <summary>
        /// His move intent in 3D: sideways input stays level, forward input goes where he looks, up
        /// or down.
        /// </summary>
        Vector3 Intent()
        {
            Vector3 mv = input.moveVector; mv.y = 0f;
            Vector3 aim = input.aimDirection;
            Vector3 fwd = Aim.Flat(aim);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 pitched = aim.sqrMagnitude > 0.01f ? aim.normalized : fwd;
            return right * Vector3.Dot(mv, right) + pitched * Vector3.Dot(mv, fwd);
        }

        Vector3 Facing()
        {
            var f = body.characterDirection ? body.characterDirection.forward : transform.forward;
            f.y = 0f;
            return f;
        }

        float Radius()
        {
            var cap = motor && motor.Motor ? motor.Motor.Capsule : null;
            return cap ? cap.radius : 0.5f;
        }

        /// <summary>
        /// A sphere of half his radius cast from his centre, so it starts clear of a wall he
        /// touches. Only a wall counts: the flicker's band, between ground (normal.y above 0.62)
        /// and overhang (below -0.5).
        /// </summary>
        bool Cast(Vector3 dir, float reach, out RaycastHit hit)
        {
            hit = default;
            if (dir.sqrMagnitude < 0.0001f) return false;
            float r = Radius();
            if (!Physics.SphereCast(transform.position, r * 0.5f, dir.normalized, out hit, r * 0.5f + reach,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            return hit.normal.y > -0.5f && hit.normal.y <= 0.62f;
        }

        /// <summary>
        /// The space between his capsule and the wall the cast found.
        /// </summary>
        float Gap(RaycastHit hit) => hit.distance - Radius() * 0.5f;

        /// <summary>
        /// Degrees a travel along the wall points above the wall's horizontal tangent; negative
        /// below it.
        /// </summary>
        static float Elevation(Vector3 along, Vector3 n)
        {
            var up = Vector3.ProjectOnPlane(Vector3.up, n);
            if (up.sqrMagnitude < 0.0001f) return 0f;
            up = up.normalized;
            float rise = Vector3.Dot(along, up);
            return Mathf.Atan2(rise, (along - up * rise).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The last travel laid onto the wall, else the wall's horizontal tangent on the side he
        /// faces.
        /// </summary>
        Vector3 Tangent(Vector3 last, Vector3 n)
        {
            var t = Vector3.ProjectOnPlane(last, n);
            if (t.sqrMagnitude > 0.01f) return t.normalized;
            var side = Vector3.Cross(Vector3.up, n);
            if (side.sqrMagnitude < 0.0001f) return Vector3.ProjectOnPlane(Vector3.forward, n).normalized;
            side = side.normalized;
            return Vector3.Dot(side, Facing()) < 0f ? -side : side;
        }
    }

    internal static class PassThrough
    {
        // Stops enemy bodies from blocking a descending or dashing guy. The motor
        // keeps colliding with the stage, so walls still stop him.
        // Turn pass-through ON. Idempotent: never overwrites the saved copy with the
        // already-blind mask.
        public static void On(CharacterMotor m)
        {
            if (!m || !m.Motor) return;
            var memory = m.GetComponent<GuyDashMemory>();
            // A savedLayers of zero doubles as the off marker.
            if (memory && memory.savedLayers != 0) return; // already on
            if (memory) memory.savedLayers = m.Motor.CollidableLayers;
            // Drops enemy and player body layers from the motor's collidable layers.
            m.Motor.CollidableLayers &= ~(LayerIndex.enemyBody.mask | LayerIndex.playerBody.mask);
        }

        // Turns pass-through off and, if an enemy ended up overlapping his body,
        // pushes him back out along the exact overlap instead of waiting for the
        // motor to eject him next frame.
        public static void Off(CharacterMotor m)
        {
            if (!m || !m.Motor) return;
            var memory = m.GetComponent<GuyDashMemory>();
            // Nothing was saved, so there is nothing to restore.
            if (!memory || memory.savedLayers == 0) return;
            m.Motor.CollidableLayers = memory.savedLayers;
            memory.savedLayers = 0;

            var cap = m.Motor.Capsule;
            if (!cap) return;
            Vector3 push = Vector3.zero;
            Transform t = cap.transform;
            // End-sphere centres sit half the height minus the radius from the centre: height 2
            // and radius 0.5 put them 0.5 above and below.
            foreach (Collider other in Physics.OverlapCapsule(
                t.TransformPoint(cap.center + Vector3.up * (cap.height * 0.5f - cap.radius)),
                t.TransformPoint(cap.center - Vector3.up * (cap.height * 0.5f - cap.radius)),
                cap.radius, LayerIndex.enemyBody.mask | LayerIndex.playerBody.mask,
                QueryTriggerInteraction.Ignore))
            {
                // Skips his own colliders.
                if (!other || other == cap || other.transform.IsChildOf(m.transform)) continue;
                if (!Physics.ComputePenetration(cap, t.position, t.rotation, other,
                    other.transform.position, other.transform.rotation, out Vector3 dir, out float depth)) continue;
                dir.y = Mathf.Max(0f, dir.y); // only ever out and up, never down through the floor
                // Overlaps are summed with a 0.02 m margin so he ends just clear.
                push += dir * (depth + 0.02f);
            }
            // Pushes under 0.01 m are ignored, and a total of 3 m or more is dropped instead of
            // applied.
            if (push.sqrMagnitude > 0.0001f && push.sqrMagnitude < 9f)
                m.Motor.SetPosition(m.Motor.TransientPosition + push);
        }
    }

    internal static class Machines
    {
        public static void StopWeapon(GameObject o)
        {
            var w = EntityStateMachine.FindByCustomName(o, "Weapon");
            // Only a Weapon machine busy in a non-idle, non-main state is sent back to main.
            if (w && !(w.state is EntityStates.Idle) && !w.IsInMainState()) w.SetNextStateToMain();
        }
    }

    /// One dash: accelerates, steers with an aim-deflection penalty (turning hard only
    /// from a plant), and exits into M2, M1, R, or his brake.
    public sealed class HeavenlyDash : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Set by whoever creates the state. dir, resumed and stepsUsed also reach other machines
        /// through OnSerialize.
        /// </summary>
        public Vector3 dir;
        public float elapsed;
        public int stepsUsed;
        public bool resumed;
        public float startSpeed;

        float top;
        float speed;

        public static float Speed => Tuning.DashSpeed.Value;

        public static float TopSpeed(CharacterBody b)
        {
            if (!b) return Speed;
            // As a ratio of the body's own base/level ground speed, then scaled by the
            // live movement speed (buffs included)
            float baseline = Mathf.Max(1f, b.baseMoveSpeed + b.levelMoveSpeed * (b.level - 1f));
            // The sprint multiplier is divided out so sprinting alone does not raise the ratio,
            // while buffs do. Base 7 gaining 0.2 per level at level 11 gives baseline 9. moveSpeed
            // 13.5 with a 1.5 sprint multiplier gives live 9, ratio 1, so the result is DashSpeed;
            // the ratio is clamped to 0.6..2.2.
            float live = b.moveSpeed / (b.isSprinting ? Mathf.Max(1f, b.sprintingSpeedMultiplier) : 1f);
            return Speed * Mathf.Clamp(live / baseline, 0.6f, 2.2f);
        }

        /// <summary>
        /// Two air steps in Eighth, one in Seventh, none otherwise.
        /// </summary>
        public static int AirSteps(GuyForm f) => f == GuyForm.Eighth ? 2 : f == GuyForm.Seventh ? 1 : 0;

        float plantUntil, ghostT, wakeT;

        Vector3 last;
        bool jumped;
        GuyForm form;
        ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            form = GuyGates.Form(characterBody);
            GuyFall.Protect(characterBody, 1.0f);
            top = TopSpeed(characterBody);
            last = characterBody.corePosition;

            // Set on every machine, not just the authority, so InWindow sees the run everywhere.
            GuyDashMemory.For(characterBody).running = true;
            if (isAuthority)
            {
                PassThrough.On(characterMotor);
                if (!resumed)
                {
                    Vector3 v = inputBank.moveVector; v.y = 0f;
                    // With no move input the dash takes the flat aim direction.
                    dir = v.sqrMagnitude > 0.01f ? v.normalized : Aim.Flat(GetAimRay().direction);
                    Machines.StopWeapon(gameObject); // M1 is yielded, never in a self-transition
                    GuyComboMemory.Reset(characterBody);
                    speed = top * Tuning.DashStartFraction.Value;
                    if (characterMotor)
                    {
                        Vector3 v2 = dir * speed; // a dash canceling M1 must be born aimed
                        // On the ground, upward velocity is dropped and downward is kept. In the
                        // air, vertical velocity is untouched.
                        v2.y = characterMotor.isGrounded ? Mathf.Min(0f, characterMotor.velocity.y) : characterMotor.velocity.y;
                        characterMotor.velocity = v2;
                    }
                }
                else
                {
                    // A resumed dash keeps its direction and starts at no less than half of top
                    // speed.
                    speed = Mathf.Max(startSpeed, top * 0.5f);
                }
                if (characterDirection) characterDirection.forward = dir;
            }

            var visual = CharVisual.Find(characterBody);
            if (visual)
            {
                visual.DashRun = true;
                if (!resumed && characterMotor && (characterMotor.isGrounded || !isAuthority))
                {
                    act = new ActionPlay
                    {
                        clip = "skl1_s1",
                        startF = 0f,
                        endF = 4f,
                        duration = Tuning.DashAccelTime.Value,
                        holdEnd = false
                    };
                    visual.PlayAction(act);
                }
            }

            if (!resumed) { GuyFx.RunStart(characterBody, dir, form); Snd.Sfx("Dash", gameObject); }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            var memory = GuyDashMemory.For(characterBody);
            memory.lastStepEnd = Time.time; // the brake is not a gap in the combo
            // The effects below run on every machine; everything after the authority check runs
            // only on the authority.
            ghostT += dt;
            if (ghostT >= 0.11f) { ghostT = 0f; GuyFx.Afterimage(characterBody, form, 0.2f); }
            wakeT += dt;
            if (wakeT > 0.10f && form != GuyForm.Blind)
            {
                wakeT = 0f;
                // the ground current begins where the body is, behind it
                GuyFx.RunSparks(characterBody, last, characterBody.corePosition, form);
                last = characterBody.corePosition;
            }
            if (!isAuthority || !characterMotor) return;

            elapsed += dt;
            // Recomputed each tick, so speed changes during the dash move the cap.
            top = TopSpeed(characterBody);
            // Checks below run in priority order: M2, held M1, R, release, jump. If M2 is not
            // ready, the dash carries on.
            bool grounded = characterMotor.isGrounded;

            // M2 cancels the dash
            if (inputBank.skill2.justPressed && skillLocator && skillLocator.secondary
                && skillLocator.secondary.ExecuteIfReady())
                return;
            // held M1 during the dash is a real M1
            if (inputBank.skill1.down)
            {
                // On the ground the carried speed is capped.
                EndInto(grounded ? Mathf.Min(speed, Tuning.DashM1Carry.Value) : speed);
                // EndInto has already queued the main state before the primary fires.
                if (skillLocator && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
                return;
            }
            if (inputBank.skill4.justPressed)
            {
                // R caps the carried speed at DashM1Carry whether grounded or not.
                EndInto(Mathf.Min(speed, Tuning.DashM1Carry.Value));
                if (skillLocator && skillLocator.special) skillLocator.special.ExecuteIfReady();
                return;
            }

            // Runs while the key is held, up to the maximum time.
            if (!inputBank.skill3.down || elapsed >= Tuning.DashMaxTime.Value)
            {
                if (grounded)
                {
                    // on the ground the run ends in his brake
                    outer.SetNextState(new DashBrake { dir = dir, speed = speed });
                    return;
                }
                EndInto(speed);
                return;
            }

            // Space jumps from the ground; in the air it spends an air step or a jump
            if (inputBank.jump.justPressed)
            {
                if (grounded)
                {
                    Vector3 v = characterMotor.velocity;
                    v.y = characterBody.jumpPower;
                    // ForceUnground keeps the motor from snapping back to the ground on the next
                    // tick.
                    characterMotor.Motor.ForceUnground(0.10f);
                    characterMotor.velocity = v;
                    jumped = true;
                }
                else if (stepsUsed < AirSteps(form))
                {
                    // Air steps are spent before ordinary jumps.
                    outer.SetNextState(new GuyAirStep { elapsed = elapsed, stepsUsed = stepsUsed + 1, runSpeed = speed });
                    return;
                }
                else if (characterMotor.jumpCount < characterBody.maxJumpCount)
                {
                    Vector3 v = characterMotor.velocity;
                    v.y = characterBody.jumpPower;
                    characterMotor.velocity = v;
                    jumped = true;
                    // An ordinary jump is counted on the motor, so it uses the body's own jump
                    // budget.
                    characterMotor.jumpCount++;
                }
            }
            // Cleared after landing, so vertical speed is again limited to falling.
            if (grounded && jumped && characterMotor.velocity.y <= 0.1f) jumped = false;

            // Steering: a hard turn on the ground plants, anything else turns gradually
            // (at half rate in the air) and costs speed by the angle.
            Vector3 intent = inputBank.moveVector; intent.y = 0f;
            // 0.04 is an input magnitude of 0.2. While a plant is running, steering is locked.
            if (intent.sqrMagnitude > 0.04f && Time.time >= plantUntil)
            {
                Vector3 d = intent.normalized;
                float off = Vector3.Angle(dir, d);
                if (off > Tuning.DashHardTurn.Value && grounded)
                {
                    // a real plant: both feet down, then the new way
                    dir = d;
                    // A plant resets speed to a fraction of top and holds it there, without
                    // acceleration, for DashPlantTime.
                    speed = top * Tuning.DashPlantSpeed.Value;
                    plantUntil = Time.time + Tuning.DashPlantTime.Value;
                    memory.plantSerial++;
                    GuyFx.RunStart(characterBody, dir, form);
                }
                else
                {
                    float rate = Tuning.DashTurnRate.Value * (grounded ? 1f : 0.5f);
                    dir = Vector3.RotateTowards(dir, d, rate * Mathf.Deg2Rad * dt, 0f);
                    dir.y = 0f; dir.Normalize();
                    // The loss scales with the angle: 90 degrees off at a 0.02 s step keeps 1 -
                    // 0.5*0.9*0.02 = 0.991 of the speed per tick.
                    speed *= 1f - Mathf.Clamp01(off / 180f) * 0.9f * dt;
                }
            }

            if (Time.time >= plantUntil)
            {
                // Reaches top from the start fraction in DashAccelTime: top 20, fraction 0.5 and
                // time 0.25 give 40 m/s².
                float accel = top * (1f - Tuning.DashStartFraction.Value) / Mathf.Max(0.02f, Tuning.DashAccelTime.Value);
                speed = Mathf.MoveTowards(speed, top, accel * dt);
            }

            // A head-on wall ends the run; a glancing one slides along it and keeps
            // the speed in the part he does not drive into.
            if (Physics.SphereCast(characterBody.corePosition, 0.4f, dir, out RaycastHit wall,
                speed * dt * 1.5f + 0.35f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(wall.normal.y) < 0.6f)
            {
                // The cast reaches one and a half ticks of travel plus 0.35 m. Hits with a normal
                // y of magnitude 0.6 or more (floors, ceilings, steep slopes) do not count as
                // walls.
                Vector3 wn = wall.normal; wn.y = 0f; wn.Normalize();
                // into is the cosine between travel and the wall: 1 head-on, 0 parallel.
                float into = Vector3.Dot(-wn, dir);
                if (into > Tuning.DashWallHeadOn.Value)
                {
                    if (grounded) outer.SetNextState(new DashBrake { dir = dir, speed = 0f, wall = true });
                    else EndInto(0f);
                    return;
                }
                Vector3 slide = Vector3.ProjectOnPlane(dir, wn); slide.y = 0f;
                if (slide.sqrMagnitude > 0.001f)
                {
                    dir = slide.normalized;
                    // A glancing slide loses at most 2*into of the speed per second and never
                    // drops below half of top.
                    speed = Mathf.Max(top * 0.5f, speed * (1f - into * 2f * dt));
                }
            }
            if (characterDirection) characterDirection.forward = dir;

            Vector3 v2 = dir * speed;
            // Upward speed survives only after a jump or while rising in a resumed dash that has
            // used an air step. Otherwise only falling is kept.
            v2.y = jumped || (resumed && stepsUsed > 0 && characterMotor.velocity.y > 0f && !grounded)
                ? characterMotor.velocity.y : Mathf.Min(characterMotor.velocity.y, 0f);
            characterMotor.velocity = v2;
            // Scaled so that walkSpeed times its length equals speed.
            characterMotor.moveDirection = dir * (speed / Mathf.Max(1f, characterMotor.walkSpeed));
            memory.runVel = new Vector3(v2.x, 0f, v2.z);
            characterBody.isSprinting = true;
        }

        void EndInto(float keep)
        {
            var memory = GuyDashMemory.For(characterBody);
            memory.lastStepEnd = Time.time;
            // runVel records the dash velocity, not the carried keep.
            memory.runVel = dir * speed;
            // Remaining air steps carry over only when the dash ends airborne.
            memory.airStepsLeft = characterMotor && !characterMotor.isGrounded
                ? Mathf.Max(0, AirSteps(form) - stepsUsed)
                : 0;  // grounded bursts end clean
            if (memory.airStepsLeft > 0)
                Plugin.Log.LogInfo("MIGHTGUY_AIRSTEP kept " + memory.airStepsLeft + " after the burst");
            if (characterMotor)
            {
                Vector3 v = dir * keep;
                // Vertical velocity is kept, and the cleared moveDirection stops the motor driving
                // him.
                v.y = characterMotor.velocity.y;
                characterMotor.velocity = v;
                characterMotor.moveDirection = Vector3.zero;
            }
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var memory = GuyDashMemory.For(characterBody);
            memory.running = false;
            // Stamped on exit too, so the window runs from when the dash actually left.
            memory.lastStepEnd = Time.time;
            if (isAuthority)
            {
                if (!(outer.nextState is GuyAirStep) // the air step keeps pass-through on
                    && !(outer.nextState is DynamicEntry))
                    PassThrough.Off(characterMotor);
            }
            var v = CharVisual.Find(characterBody);
            if (v)
            { v.DashRun = false;
                if (act != null) v.EndAction(act); }
            base.OnExit();
        }

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter w)
        { base.OnSerialize(w); w.Write(dir); w.Write(resumed); w.Write(stepsUsed); }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader r)
        { base.OnDeserialize(r); dir = r.ReadVector3(); resumed = r.ReadBoolean(); stepsUsed = r.ReadInt32(); }
        /// <summary>
        /// Only Skill priority or higher can interrupt the dash.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
    }
}
