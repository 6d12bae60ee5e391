/*
 * Runs a character's dash and entry movement as networked entity states. DashBrake damps
 * horizontal speed after a dash. GuyAirStep launches along the aim and then hands off to
 * HeavenlyDash or returns to main. DynamicEntry either redirects to LeafHurricane, using per-body
 * GuyDashMemory (flickerUntil, surface data, runVel, running), or flies along the aim. A flight
 * hitting a target or steep terrain ends in EntryImpact, and otherwise in EntryLand. Only the
 * authority moves the motor, only the server deals damage, and the direction (plus flags for some
 * states) is sent through OnSerialize.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>
    /// Stamps the end of the dash step into the body's dash memory, then damps horizontal velocity
    /// each fixed tick until DashBrakeTime runs out. Holding secondary or primary can cut it short.
    /// </summary>
    public sealed class DashBrake : BaseSkillState
    {
        public Vector3 dir;
        /// <summary>
        /// OnSerialize writes only dir and wall, so on a receiving peer speed keeps whatever value
        /// that instance already had.
        /// </summary>
        public float speed;
        public bool wall;
        private ActionPlay act;
        public override void OnEnter()
        {
            base.OnEnter();
            GuyDashMemory m = GuyDashMemory.For(characterBody);
            m.lastStepEnd = Time.time;
            // runVel is only overwritten when the brake carries real speed; at 0.05 the previous
            // run velocity stays in memory for later entry states to reuse.
            if (speed > 0.1f) m.runVel = dir * speed;
            CharVisual vis = CharVisual.Find(characterBody);
            // The clip lasts 0.08 s longer than the brake so it doesn't run out before the state
            // ends; OnExit stops it either way.
            if (vis) { act = new ActionPlay { clip = "lan0", startF = 2f, endF = 10f,
                duration = Tuning.DashBrakeTime.Value + 0.08f, holdEnd = false }; vis.PlayAction(act); }
            // Dust only for fast (over 6) or wall brakes. It spawns 0.4 ahead of the feet and is
            // thrown back against dir and upward.
            if (speed > 6f || wall)
                GuyFx.DustPuff(characterBody.footPosition + dir * 0.4f, -dir * 2f + Vector3.up, 1.2f, 0.5f);
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // A wall brake kills horizontal velocity at once and keeps the vertical part, so a
                // wall-runner drops rather than slides.
                if (wall) { Vector3 v = characterMotor.velocity; v.x = v.z = 0f; characterMotor.velocity = v; }
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor) return;
            // 制御を渡して他の術へ移れる
            if (inputBank.skill2.down && skillLocator && skillLocator.secondary
                && skillLocator.secondary.ExecuteIfReady()) return;
            // Main is queued before the primary skill is tried, so the brake ends even when the
            // primary is not ready.
            if (inputBank.skill1.down)
            {
                outer.SetNextStateToMain();
                if (skillLocator && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
                return;
            }
            Vector3 v = characterMotor.velocity;
            // Exponential damping keeps the slowdown independent of tick length. With a rate of 10
            // and dt 0.02, each tick keeps about 0.819, and after 0.2 s about 13% of the speed
            // remains.
            float damp = Mathf.Exp(-Tuning.DashBrakeRate.Value * Time.fixedDeltaTime);
            v.x *= damp; v.z *= damp;
            characterMotor.velocity = v;
            characterMotor.moveDirection = Vector3.zero;
            // Timeout, reached only if neither skill input ended the brake first.
            if (fixedAge >= Tuning.DashBrakeTime.Value) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); w.Write(wall); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); wall = r.ReadBoolean(); }
    }

    /// <summary>
    /// Drives the body along the full aim direction at AirStepSpeed for AirStepTime, then converts
    /// that into a carry velocity. An afterBurst step restores the air-step count and returns to
    /// main; otherwise it continues into HeavenlyDash.
    /// </summary>
    public sealed class GuyAirStep : BaseSkillState
    {
        /// <summary>
        /// elapsed, runSpeed and stepsUsed are set by whoever queues this state and are forwarded
        /// to HeavenlyDash. elapsed grows by this state's fixedAge.
        /// </summary>
        public float elapsed;
        public float runSpeed;
        public int stepsUsed;
        public bool afterBurst;
        public Vector3 dir;
        private ActionPlay act;
        private GuyForm form;
        /// <summary>
        /// Only read when afterBurst is set; negatives are clamped to zero before being stored.
        /// </summary>
        public int AirStepsLeftAfter;
        public override void OnEnter()
        {
            base.OnEnter();
            form = GuyGates.Form(characterBody);
            GuyFall.Protect(characterBody, 1.5f);
            if (isAuthority)
            {
                // dir is chosen only on the authority; other peers get it through OnDeserialize.
                dir = GetAimRay().direction;
                if (characterMotor)
                {
                    // Forced ungrounding keeps ground snapping from cancelling the launch on the
                    // first ticks.
                    characterMotor.Motor.ForceUnground(0.1f);
                    characterMotor.velocity = dir * Tuning.AirStepSpeed.Value;
                    characterMotor.moveDirection = Vector3.zero;
                }
                Vector3 fl = Aim.Flat(dir);
                // Facing uses the flattened direction so the body turns but doesn't tilt.
                if (characterDirection) characterDirection.forward = fl;
            }
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis)
            {
                act = new ActionPlay { clip = "skl1_l1", startF = 0f, endF = 6f,
                    duration = Tuning.AirStepTime.Value + 0.04f, holdEnd = false };
                vis.PlayAction(act);
                vis.DashRun = true;
                vis.AirTuckUntil = Time.time + 0.9f;
            }
            GuyFx.AirStepRing(characterBody, dir, form);
            Snd.Sfx("SekizoPunch", gameObject);
            GuyFx.Afterimage(characterBody, form, 0.25f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor) return;
            // Uses justPressed rather than down, so a held secondary from before the step doesn't
            // fire it immediately.
            if (inputBank.skill2.justPressed && skillLocator && skillLocator.secondary
                && skillLocator.secondary.ExecuteIfReady()) return;
            // Velocity is reasserted every tick, so gravity and drag never bend the step's
            // straight path.
            characterMotor.velocity = dir * Tuning.AirStepSpeed.Value;
            characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= Tuning.AirStepTime.Value)
            {
                Vector3 fl = Aim.Flat(dir);
                // Horizontal carry is max(runSpeed, 0.6×AirStepSpeed) scaled by sqrt(1−y²+0.15).
                // With AirStepSpeed 30 and runSpeed 10, a level step gives 18×1.07≈19.3, and a
                // straight-up step gives 18×0.39≈7.
                float carry = Mathf.Max(runSpeed, Tuning.AirStepSpeed.Value * 0.6f) * Mathf.Sqrt(Mathf.Clamp01(1f - dir.y * dir.y) + 0.15f);
                // Vertical exit speed keeps 55% of the step's vertical rate: with AirStepSpeed 30
                // aimed straight up, 16.5.
                characterMotor.velocity = new Vector3(fl.x * carry, dir.y * Tuning.AirStepSpeed.Value * 0.55f, fl.z * carry);
                if (afterBurst)
                {
                    GuyDashMemory.For(characterBody).airStepsLeft = Mathf.Max(0, AirStepsLeftAfter);
                    outer.SetNextStateToMain();
                }
                else
                {
                    // 空中ステップ完了：流へ繋ぐ
                    outer.SetNextState(new HeavenlyDash { dir = fl, elapsed = this.elapsed + fixedAge, stepsUsed = stepsUsed, resumed = true, startSpeed = carry });
                }
            }
        }
        public override void OnExit()
        {
            // Pass-through is switched off on exit unless the queued next state is HeavenlyDash.
            if (isAuthority && !(outer.nextState is HeavenlyDash)) PassThrough.Off(characterMotor);
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis)
            {
                if (act != null) vis.EndAction(act);
                vis.DashRun = false;
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }

    /// <summary>
    /// Entry skill. Inside the dash memory window it only hands off to LeafHurricane: a kick off
    /// the stored surface, a hop toward the stored flicker target, or a carry of the stored run
    /// velocity. Otherwise it winds up for startup seconds, then flies until it hits a body
    /// (EntryImpact), steep terrain (EntryImpact) or times out or lands (EntryLand).
    /// </summary>
    public sealed class DynamicEntry : BaseSkillState
    {
        public Vector3 dir;
        private bool flying;
        private ActionPlay act;
        /// <summary>
        /// Wind-up time before flight starts; it is also the first clip's duration.
        /// </summary>
        private float startup = 0.14f;
        private Vector3 last;
        private float wakeT;
        private EntryFx fx;
        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            // Outside the dash window pass-through is turned off; inside it the LeafHurricane
            // branches below keep it.
            if (isAuthority && !GuyDashMemory.InWindow(characterBody)) PassThrough.Off(characterMotor);
            bool inFlicker = isAuthority && GuyDashMemory.InWindow(characterBody)
                && Time.time < GuyDashMemory.For(characterBody).flickerUntil;
            if (inFlicker)
            {
                GuyDashMemory mem = GuyDashMemory.For(characterBody);
                // 壁/地形を走っていたら面から蹴り出す
                mem.flickerUntil = -9f;
                Vector3 inV = GetAimRay().direction;
                if (mem.surface)
                {
                    Vector3 n = mem.surfaceNormal;
                    // An aim pointing into or along the surface is replaced by its slide along the
                    // plane plus half the normal. Aiming straight into a wall with n=(1,0,0)
                    // projects to zero, leaving just n, a push straight off.
                    if (Vector3.Dot(inV, n) < 0.15f)
                    {
                        Vector3 along = Vector3.ProjectOnPlane(inV, n);
                        inV = (along.normalized + n * 0.5f).normalized;
                    }
                    // On floor-like surfaces (normal y above 0.62) the aim may dip at most to
                    // −0.1, so the kick never drives into the ground.
                    if (n.y > 0.62f) inV.y = Mathf.Max(inV.y, -0.1f);
                    inV.Normalize();
                    // Kick speed is multiplied by 1.25 in the Eighth form, 1.12 in the Seventh,
                    // and 1 otherwise.
                    float kickSpeed = Tuning.KickOffSpeed.Value * (GuyGates.Form(characterBody) == GuyForm.Eighth ? 1.25f : GuyGates.Form(characterBody) == GuyForm.Seventh ? 1.12f : 1f);
                    outer.SetNextState(new LeafHurricane { carry = inV * kickSpeed, launch = true, surfN = n, surfP = mem.surfacePoint });
                    mem.surface = false;
                    return;
                }
                HurtBox ft = mem.flickerTarget;
                Vector3 carry0 = Vector3.zero;
                if (ft && ft.healthComponent && ft.healthComponent.alive)
                {
                    // Horizontal offset from the core to the target's hit point; height is
                    // ignored.
                    Vector3 toT = Combat.Point(ft, characterBody.corePosition) - characterBody.corePosition;
                    toT.y = 0f;
                    // ★狙った的が離れていれば飛んで追いつく（方向補助＋速度補助）
                    if (toT.sqrMagnitude > 0.01f)
                    {
                        // Catch-up speed is three times the distance, clamped to 2–9: 0.5 m gives
                        // 2, 1 m gives 3, and 5 m gives 9.
                        carry0 = toT.normalized * Mathf.Clamp(toT.magnitude * 3f, 2f, 9f);
                        if (characterDirection) characterDirection.forward = toT.normalized;
                    }
                }
                // A missing target still yields a LeafHurricane, carrying an empty reference.
                outer.SetNextState(new LeafHurricane { carry = carry0, targetRef = ft ? HurtBoxReference.FromHurtBox(ft) : new HurtBoxReference() });
                return;
            }
            if (isAuthority && GuyDashMemory.InWindow(characterBody))
            {
                GuyDashMemory m = GuyDashMemory.For(characterBody);
                // When the body has stopped running and its flat speed is under half the stored
                // run velocity, carry is cut to exactly half (runVel 20, speed 4 gives carry 10).
                // Otherwise the full runVel is passed on.
                Vector3 carry = m.runVel;
                if (!m.running && characterMotor)
                {
                    Vector3 cv = characterMotor.velocity; cv.y = 0f;
                    if (cv.magnitude < carry.magnitude * 0.5f)
                        carry = carry.normalized * Mathf.Max(cv.magnitude, carry.magnitude * 0.5f);
                }
                outer.SetNextState(new LeafHurricane { carry = carry });
                return;
            }
            if (isAuthority)
            {
                Vector3 aim = GetAimRay().direction;
                // Pitch in degrees from the aim's vertical part, limited to 80° down and 75° up.
                float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * 57.29577951308232f;
                pitch = Mathf.Clamp(pitch, -80f, 75f);
                Vector3 flatA = aim; flatA.y = 0f;
                // When aiming almost straight up or down, the flat heading falls back to the
                // transform's forward.
                flatA = flatA.sqrMagnitude > 1e-4f ? flatA.normalized : transform.forward;
                // Rebuilds the direction from the heading and the clamped pitch by rotating about
                // the sideways axis; aiming straight down yields a dive 80° below horizontal.
                dir = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, flatA)) * flatA;
                if (characterDirection) characterDirection.forward = flatA;
                // Cancels the weapon and the combo memory, and unsticks from the ground, before
                // the wind-up.
                Machines.StopWeapon(gameObject);
                GuyComboMemory.Reset(characterBody);
                if (characterMotor) characterMotor.Motor.ForceUnground(0.1f);
            }
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis)
            {
                act = new ActionPlay { clip = "skl1_s1", startF = 4f, endF = 16f, duration = startup, holdEnd = true };
                vis.PlayAction(act);
            }
            Snd.Sfx("EntryStart", gameObject);
            Lines.Entry(characterBody);
            last = characterBody.corePosition;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // ★遷移を主張した後の余りを掛けない（二重遷移=落下/再着弾を起こす）
            if (outer.nextState != null) return;
            // 貯め直後はすぐ飛ぶ（余分は0.14sのみ）
            if (!flying && fixedAge >= startup)
            {
                // flying flips once, so the flight clip, effect and sound start a single time.
                flying = true;
                CharVisual vis0 = CharVisual.Find(characterBody);
                if (vis0)
                {
                    if (act != null) vis0.EndAction(act);
                    act = new ActionPlay { clip = "skl1_l1", startF = 0f, endF = 12f, duration = 0.4f, holdEnd = true };
                    vis0.PlayAction(act);
                    // The effect started here is ended in OnExit.
                    fx = EntryFx.Begin(vis0, characterBody, GuyGates.Form(characterBody), dir);
                }
                Snd.Sfx("EntryFly", gameObject);
            }
            // 空中の構え姿勢は飛ぶ方向へ（回転で向かせない）
            {
                CharVisual cv = CharVisual.Find(characterBody);
                // Runs on every peer, before the authority check, so remote copies also hold the
                // flying pose. It is refreshed each tick for 0.12 s.
                if (cv && dir.sqrMagnitude > 0.01f) { cv.PoseAim = dir; cv.PoseAimUntil = Time.time + 0.12f; }
            }
            if (!isAuthority) return;
            if (!flying)
            {
                // During wind-up velocity moves halfway toward 2 upward each tick, easing the body
                // into a slight hover.
                if (characterMotor) characterMotor.velocity = Vector3.Lerp(characterMotor.velocity, Vector3.up * 2f, 0.5f);
                return;
            }
            // Any form other than the enum's zero value flies 15% faster.
            float speed = Tuning.EntrySpeed.Value * ((int)GuyGates.Form(characterBody) == 0 ? 1f : 1.15f);
            if (characterMotor) characterMotor.velocity = dir * speed;
            // Bodies are looked for around a point 1.1 ahead of the core; the first in the list
            // decides the impact point and weight.
            Vector3 probe = characterBody.corePosition + dir * 1.1f;
            List<HurtBox> near = Combat.Around(characterBody, probe, 1.7f, false);
            if (near.Count > 0)
            {
                HurtBox first = near[0];
                outer.SetNextState(new EntryImpact { dir = dir, point = Combat.Point(first, probe),
                    heavy = first.healthComponent && Combat.IsHeavy(first.healthComponent.body) });
                return;
            }
            // 進行方向を塞ぐ地形＝着弾
            RaycastHit hit;
            // Sweep length is one tick of travel plus 0.3, so terrain is found before the body
            // reaches it.
            bool blocked = Physics.SphereCast(characterBody.corePosition, 0.4f, dir, out hit, speed * Time.fixedDeltaTime + 0.3f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // Terrain counts as an impact only on a downward dive (y below −0.25) or a head-on
            // face (normal within about 53° of the reverse direction). Glancing blocks end in
            // EntryLand below.
            if (blocked && fixedAge > startup + 0.02f
                && (dir.y < -0.25f || Vector3.Dot(hit.normal, -dir) > 0.6f))
            {
                outer.SetNextState(new EntryImpact { dir = dir, point = hit.point, heavy = true, terrain = true });
                return;
            }
            // 下向きに飛んで地に着いたら着弾させる
            if (characterMotor && characterMotor.isGrounded && fixedAge > startup + 0.1f && dir.y < -0.25f)
            {
                outer.SetNextState(new EntryImpact { dir = dir, point = characterBody.footPosition, heavy = true, terrain = true });
                return;
            }
            // Ends the flight on timeout, on a block that wasn't an impact, or on grounding during
            // a shallow descent (y between −0.25 and −0.1).
            if (fixedAge >= startup + Tuning.EntryMaxTime.Value || blocked
                || (characterMotor && characterMotor.isGrounded && fixedAge > startup + 0.1f && dir.y < -0.1f))
            {
                outer.SetNextState(new EntryLand { dir = dir });
            }
        }
        public override void OnExit()
        {
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            if (fx) fx.End();
            base.OnExit();
        }
        /// <summary>
        /// PrioritySkill keeps ordinary skills from cutting the flight.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }

    /// <summary>
    /// Resolves an entry hit. It cracks terrain, deals damage on the server in a 3.2 radius (full
    /// to the first hit, half to the rest) and launches light targets. It bounces the user off and
    /// returns to main after 0.4 s.
    /// </summary>
    public sealed class EntryImpact : BaseSkillState
    {
        public Vector3 dir;
        public Vector3 point;
        public bool heavy;
        public bool terrain;
        private ActionPlay act;
        private const float Dur = 0.5f;
        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            CharVisual vis0 = CharVisual.Find(characterBody);
            if (vis0) { vis0.PoseAim = dir; vis0.PoseAimUntil = Time.time + 0.09f; vis0.HitStop(0.06f); }
            if (terrain)
            {
                // The crack normal defaults to facing back along the flight. A ray from 1 m before
                // the point, up to 3 m long, refines it from the actual surface.
                Vector3 upN = -dir;
                RaycastHit hitN;
                if (Physics.Raycast(point - dir * 1.0f, dir, out hitN, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    upN = hitN.normal;
                GuyFx.Crack(point, upN, 3.4f);
                ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave { amplitude = 1.3f, frequency = 26f }, 0.24f, 30f, true);
                Snd.Sfx("HitHeavy", gameObject);
            }
            if (NetworkServer.active)
            {
                CharacterBody body = characterBody;
                bool crit = body.RollCrit();
                // n counts successful hits; only the first gets full damage and is flagged Big.
                int n = 0;
                GuyForm form = GuyGates.Form(body);
                foreach (HurtBox hb in Combat.Around(body, point, 3.2f, false))
                {
                    CharacterBody tb = hb.healthComponent.body;
                    bool heavyT = Combat.IsHeavy(tb);
                    // Source and Big are set right before each Deal call, so every hit carries its
                    // own flags.
                    Combat.Source = "M2.DynamicEntry"; Combat.Big = n == 0;
                    // Only heavy targets receive damage force; light targets are moved by setting
                    // their velocity below.
                    if (Combat.Deal(body, hb, Combat.Point(hb, point), Tuning.EntryDamage.Value * (n == 0 ? 1f : 0.5f), 1f, crit,
                        heavyT ? dir * 2000f : Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary))
                    {
                        n++;
                        if (!heavyT && hb.healthComponent.alive)
                        {
                            Vector3 pu = dir; pu.y = 0f;
                            // Push is 6 along the flattened flight plus EntryLaunch up. A vertical
                            // dive flattens to zero, so such pushes go straight up.
                            Vector3 push = pu.normalized * 6f + Vector3.up * Tuning.EntryLaunch.Value;
                            if (tb && tb.characterMotor)
                            {
                                tb.characterMotor.Motor.ForceUnground(0.1f);
                                tb.characterMotor.velocity = push;
                            }
                            else if (tb && tb.rigidbody) tb.rigidbody.velocity = push;
                            else hb.healthComponent.TakeDamageForce(push * 120f, true, true);
                        }
                    }
                }
                // Readiness is granted only when at least one hit landed.
                if (n > 0) GuyGates.AddReady(body, Tuning.ReadyPerEntry.Value, "Dynamic Entry");
                // A terrain impact with no hits skips the impact effect, since the crack already
                // marks it.
                if (!terrain || n > 0) Fx.Emit(GuyFx.Impact, point, heavy ? 1.6f : 1.2f, point - dir, (int)form);
            }
            if (heavy) Snd.Sfx("HitHeavy", gameObject);
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis) { act = new ActionPlay { clip = "skl1_n1", startF = 5f, endF = 20f, duration = 0.5f, holdEnd = false }; vis.PlayAction(act); }
            if (isAuthority && characterMotor)
            {
                // Heavy impacts rebound backward at 0.8×EntryRebound and up at EntryRebound. Light
                // ones carry 3 forward and 0.85×EntryLaunch up.
                Vector3 ld = dir; ld.y = 0f; ld.Normalize();
                characterMotor.velocity = heavy
                    ? -ld * Tuning.EntryRebound.Value * 0.8f + Vector3.up * Tuning.EntryRebound.Value
                    : ld * 3f + Vector3.up * Tuning.EntryLaunch.Value * 0.85f;
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Returns to main after 0.4 s of the half-second clip.
            if (isAuthority && fixedAge >= 0.4f) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge > 0.22f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); w.Write(point); w.Write(heavy); w.Write(terrain); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); point = r.ReadVector3(); heavy = r.ReadBoolean(); terrain = r.ReadBoolean(); }
    }

    /// <summary>
    /// Ends an entry that found nothing, sliding briefly along the flight and returning to main
    /// after 0.3 s.
    /// </summary>
    public sealed class EntryLand : BaseSkillState
    {
        public Vector3 dir;
        private ActionPlay act;
        private const float Dur = 0.3f;
        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis) { act = new ActionPlay { clip = "skl1_e1", startF = 8f, endF = 26f, duration = 0.4f }; vis.PlayAction(act); }
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(dir.x * 6f, Mathf.Max(characterMotor.velocity.y * 0.2f, characterMotor.isGrounded ? 0f : 3f), dir.z * 6f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }
}
