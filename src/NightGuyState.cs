/*
 * Runs the Night Guy charge as two chained states. NightGuy gathers for 0.75 s, holding an
 * airborne body nearly still, then dashes along the aim while the server damages each target on
 * the swept path once. On the authority, a heavy target near the tip, terrain ahead, or the range
 * or time limit hands off to NightGuyImpact with the matching kick or miss flags. NightGuyImpact
 * pins the body for a hold time, fires one blast, recoils the body and ends the eighth gate on the
 * server; a miss blasts at once. The aura and dragon effects are left running across that handoff,
 * and NightGuyImpact looks them up.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>The charge. A short gather (skl1_s1), then skl1_l1 and a straight dash at the tuned speed.
    /// Contact with a heavy target, terrain or max range turns into the impact.</summary>
    public sealed class NightGuy : BaseSkillState
    {
        public Vector3 dir;
        /// <summary>
        /// Every health component already hit by this charge. It is handed to Combat.Capsule and
        /// also checked with Add, so each target takes path damage once per charge.
        /// </summary>
        private readonly HashSet<HealthComponent> path = new HashSet<HealthComponent>();
        private const float Gather = 0.75f;
        private bool charging;
        private ActionPlay act;
        /// <summary>
        /// start measures range, last is the start of the next trail segment, and pathFrom is the
        /// start of the next server damage sweep.
        /// </summary>
        private Vector3 start, last, pathFrom;
        /// <summary>
        /// wakeT accumulates time since the last trail piece.
        /// </summary>
        private float wakeT;
        private NightGuyLook look;
        private NightAura aura;
        private DragonFx dragon;
        private bool handed;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            Machines.StopWeapon(gameObject);
            if (isAuthority)
            {
                dir = GetAimRay().direction;
                var flat = dir; flat.y = 0f;
                if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            var v = CharVisual.Find(characterBody);
            if (v)
            {
                act = new ActionPlay { clip = "skl1_s1", startF = 0, endF = 6, duration = 0.45f, holdEnd = true };
                v.PlayAction(act);
            }
            look = NightGuyLook.Make(characterBody);
            // The body's forward is the fallback when dir is near zero.
            aura = NightAura.Make(characterBody, dir.sqrMagnitude > 0.01f ? dir : transform.forward);
            dragon = DragonFx.Make(characterBody, dir.sqrMagnitude > 0.01f ? dir : transform.forward);
            Lines.NightGuy(characterBody);
            Snd.Sfx("NightGather", gameObject);
            // A grounded body stops dead during the gather. An airborne one gets 1 m/s upward, and
            // the gather hold then caps its fall at 0.5 m/s.
            if (isAuthority && characterMotor) characterMotor.velocity = characterMotor.isGrounded ? Vector3.zero : Vector3.up * 1f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!charging)
            {
                // While gathering in the air, horizontal speed is zeroed and the fall is capped at
                // 0.5 m/s.
                if (isAuthority && characterMotor && !characterMotor.isGrounded)
                    characterMotor.velocity = new Vector3(0, Mathf.Max(characterMotor.velocity.y, -0.5f), 0);
                if (fixedAge >= Gather)
                {
                    charging = true;
                    // start and last both begin at the core position when the dash starts.
                    last = start = characterBody.corePosition;
                    var cv = CharVisual.Find(characterBody);
                    if (cv) { if (act != null) cv.EndAction(act); act = new ActionPlay { clip = "skl1_l1", startF = 0, endF = 12, duration = 0.5f, holdEnd = true }; cv.PlayAction(act); }
                    if (look) look.Charge(dir);
                    if (aura) aura.Charge(dir);
                    if (dragon) dragon.Charge(dir);
                    GuyGates.Burn(characterBody, "night guy");
                    Snd.Sfx("NightCharge", gameObject);
                    // Ungrounding lets the dash velocity set next tick carry the body off the
                    // floor instead of being held to it.
                    if (isAuthority && characterMotor) characterMotor.Motor.ForceUnground(0.1f);
                    // pathFrom starts here, so the first damage sweep covers the dash from its
                    // very start.
                    pathFrom = characterBody.corePosition;
                }
                // The dash itself begins on the tick after charging flips.
                return;
            }
            wakeT += Time.fixedDeltaTime;
            // A trail piece is laid from last to the current position roughly every 0.03 s.
            if (wakeT > 0.03f) { wakeT = 0; GuyFx.NightTrail(last, characterBody.corePosition, dir); last = characterBody.corePosition; }
            float spd = Tuning.NightGuySpeed.Value;
            // Server damage follows the whole segment every physics step.
            if (NetworkServer.active)
            {
                var hits = new List<HurtBox>();
                // The capsule runs from last tick's position to this one, so a fast dash cannot
                // skip targets between physics steps.
                Combat.Capsule(characterBody, pathFrom, characterBody.corePosition, Tuning.NightGuyPathRadius.Value, hits, path);
                // Advancing pathFrom makes consecutive sweeps join end to end without gaps or
                // overlap.
                pathFrom = characterBody.corePosition;
                // One crit roll covers every target hit on this tick.
                bool crit = characterBody.RollCrit(); Combat.Source = "R.NightGuy.path";
                foreach (var h in hits)
                {
                    // Add returns false for a target already hit earlier in the charge.
                    if (!path.Add(h.healthComponent)) continue;
                    var p = Combat.Point(h, characterBody.corePosition);
                    // away is the target's offset with its component along dir removed. A target 2
                    // m to the right of the line is pushed right. One dead on the line has no
                    // sideways offset and falls back to straight up.
                    var away = Vector3.ProjectOnPlane(p - characterBody.corePosition, dir);
                    away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.up;
                    Combat.Deal(characterBody, h, p, Tuning.NightGuyPathDamage.Value, 0.5f, crit,
                        (dir * 0.6f + away + Vector3.up * 0.5f).normalized * 4000f,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
            }
            // Only the authority moves the body and decides the next state.
            if (!isAuthority) return;
            // Velocity is set every tick, so gravity and friction cannot slow the dash.
            if (characterMotor) characterMotor.velocity = dir * spd;
            // Heavy targets are looked for within 2.6 m of a point 1.4 m ahead of the core.
            Vector3 tip = characterBody.corePosition + dir * 1.4f;
            foreach (var h in Combat.Around(characterBody, tip, 2.6f, false))
                if (Combat.IsHeavy(h.healthComponent.body))
                {
                    // The first heavy target found decides the kick. Its nearest point becomes the
                    // impact point.
                    outer.SetNextState(new NightGuyImpact { dir = dir, point = Combat.Point(h, tip), kick = true });
                    return;
                }
            // The cast reaches one tick of travel plus 0.5 m, so a wall is caught before the body
            // would enter it.
            if (Physics.SphereCast(characterBody.corePosition, 0.5f, dir, out var wallHit, spd * Time.fixedDeltaTime + 0.5f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                outer.SetNextState(new NightGuyImpact { dir = dir, point = wallHit.point, kick = false });
                return;
            }
            // fixedAge includes the 0.75 s gather, so the 2.75 s cap allows at most 2 s of
            // dashing.
            if ((characterBody.corePosition - start).magnitude >= Tuning.NightGuyRange.Value || fixedAge > 2.75f)
                outer.SetNextState(new NightGuyImpact { dir = dir, point = characterBody.corePosition + dir, kick = false, miss = true });
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v && act != null) v.EndAction(act);
            if (look) look.Release();
            // When handing off to NightGuyImpact, the aura and dragon are left alive for it to
            // find. Any other exit finishes them here.
            if (aura && !(outer.nextState is NightGuyImpact)) aura.End(0.35f);
            if (dragon && !(outer.nextState is NightGuyImpact)) dragon.Dissipate();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }

    /// <summary>The impact and release. Contact freezes the body for the kick or terrain hold, then the blast
    /// goes off and the body recoils through the recovery clip before the gate ends.</summary>
    public sealed class NightGuyImpact : BaseSkillState
    {
        /// <summary>
        /// dir and point are set by NightGuy when it creates this state.
        /// </summary>
        public Vector3 dir, point;
        public bool kick, miss;
        private ActionPlay act;
        private const float Recover = 0.8f;
        private float hold;
        /// <summary>
        /// ended tracks the gate, recovered the recoil and recovery clip, and blasted the single
        /// Blast call.
        /// </summary>
        private bool ended, recovered, blasted;
        private NightAura aura;
        private float buildT;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 2f);
            var v = CharVisual.Find(characterBody);
            // A miss has no hold. A kick holds NightGuyHold clamped to 0..1, and terrain holds
            // half of it clamped to 0..0.5. With NightGuyHold 0.6 that gives 0.6 and 0.3; with 1.4
            // it gives 1 and 0.5.
            hold = miss ? 0f : kick
                ? Mathf.Clamp(Tuning.NightGuyHold.Value, 0f, 1f)
                : Mathf.Clamp(Tuning.NightGuyHold.Value * 0.5f, 0f, 0.5f);
            if (v)
            {
                if (!miss)
                {
                    // The charge clip is frozen on frame 12 for the whole hold.
                    act = new ActionPlay { clip = "skl1_l1", startF = 12, endF = 12, duration = 0.01f, holdEnd = true };
                    v.PlayAction(act); v.HitStop(hold);
                    v.PoseAim = dir; v.PoseAimUntil = Time.time + hold;
                }
                else
                {
                    // A miss skips the freeze and plays the recovery clip from frame 8.
                    act = new ActionPlay { clip = "skl1_e1", startF = 8, endF = 30, duration = Recover };
                    v.PlayAction(act);
                }
            }
            // Marking a miss as recovered stops FixedUpdate from pinning the body or replaying the
            // recovery.
            if (miss) recovered = true;
            // The aura is kept in a field so Blast can end it.
            aura = NightAura.Find(characterBody); if (aura) aura.Flare();
            var dr = DragonFx.Find(characterBody);
            if (dr) { if (miss) dr.Dissipate(); else dr.Strike(point); }
            GuyFx.NightImpact(point, dir, kick, miss);
            Snd.Sfx(kick ? "NightKick" : miss ? "NightLand" : "NightWall", gameObject);
            if (!miss) { Snd.Sfx("NightBuild", gameObject); Lines.Say(characterBody, "nightcry", new[] { new Lines.Line("NightGuyCry", 1f) }, 3, 0f); }
            // The shake lasts 0.1 s longer than the hold.
            if (!miss)
                ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave { amplitude = 0.8f, frequency = 30f }, hold + 0.1f, 50f, true);

            // On the server a kick also deals full NightGuyDamage, with no force, to the first
            // heavy target within 3 m, on top of the later blast.
            if (NetworkServer.active && kick)
            {
                var b = characterBody; bool crit = b.RollCrit();
                Combat.Source = "R.NightGuy.kick";
                foreach (var h in Combat.Around(b, point, 3f, false))
                    if (Combat.IsHeavy(h.healthComponent.body))
                    { Combat.Deal(b, h, Combat.Point(h, point), Tuning.NightGuyDamage.Value, 1.5f, crit, Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special); break; }
            }
            // Every Night Guy terminal resolves once: hard impacts after the hold, misses immediately at range.
            if (miss) Blast();
            if (isAuthority && characterMotor)
            {
                var away = dir; away.y = 0f;
                // A miss hops forward with 4 times the unnormalized flattened aim and 2 m/s
                // upward. A hard impact stops the body.
                characterMotor.velocity = miss
                    ? new Vector3(away.x * 4f, 2f, away.z * 4f)
                    : Vector3.zero;
            }
        }

        private void Blast()
        {
            // Blast can be reached from OnEnter, FixedUpdate and OnExit. The flag makes only the
            // first call act.
            if (blasted) return;
            blasted = true;
            // A miss uses 0.6 of NightGuyEndRadius. A kick or terrain hit uses
            // NightGuyBlastRadius6.
            float r = miss ? Tuning.NightGuyEndRadius.Value * 0.6f : Tuning.NightGuyBlastRadius6.Value;
            // Clearing the field after ending the aura keeps OnExit from ending it a second time.
            if (aura) { aura.End(0.15f); aura = null; }
            var dr = DragonFx.Find(characterBody); if (dr) dr.Burst();
            if (miss) GuyFx.NightMissWake(point, dir); else GuyFx.NightBlastMesh(point, dir, r);
            if (!miss) { Snd.Sfx("NightKickBoom", gameObject); Snd.Sfx("NightBlastDeep", gameObject); }
            if (NetworkServer.active)
            {
                var b = characterBody; Combat.Source = "R.NightGuy.blast";
                // The spread blast deals 0.3 of NightGuyDamage for a kick, which already landed
                // its direct hit, and 0.4 otherwise. Force is 6000 for a kick and 3500 otherwise.
                Combat.BlastSpread(b, point, r, Tuning.NightGuyDamage.Value * (kick ? 0.3f : 0.4f), 0.7f,
                    kick ? 6000f : 3500f, DamageType.Generic, 0.5f, "R.NightGuy.blast", DamageSource.Special);
                Plugin.Log.LogInfo("MIGHTGUY_NIGHTGUY blast kick=" + kick + " miss=" + miss + " r=" + r + " hold=" + hold.ToString("0.00"));
            }
        }

        public override void Update()
        {
            base.Update();
            // The build effect plays only during the hold of a hard impact, about every 0.03 s.
            // Its progress runs from 0 to 1 over the hold, and the 0.05 floor keeps the divisor
            // positive.
            if (!miss && !blasted && age < hold)
            {
                buildT += Time.deltaTime;
                if (buildT > 0.03f) { buildT = 0f; GuyFx.NightBuild(point, dir, Mathf.Clamp01(age / Mathf.Max(0.05f, hold))); }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // With a hold of 0, this fires on the first physics tick.
            if (!miss && !blasted && fixedAge >= hold) Blast();
            if (!miss && !recovered && fixedAge >= hold)
            {
                recovered = true;
                var v = CharVisual.Find(characterBody);
                // Hard impacts play the recovery clip from frame 0, not frame 8.
                if (v) { if (act != null) v.EndAction(act); act = new ActionPlay { clip = "skl1_e1", startF = 0, endF = 30, duration = Recover }; v.PlayAction(act); }
                if (isAuthority && characterMotor)
                { var away = dir; away.y = 0f;
                    away = away.sqrMagnitude > 0.0001f ? away.normalized : -transform.forward;
                    // The hard-impact recoil is a normalized 11 m/s backward plus 7 m/s upward.
                    characterMotor.velocity = -away * 11f + Vector3.up * 7f; }
            }
            // Until recovery the body is held at zero velocity and kept ungrounded every tick,
            // pinning it at the impact.
            if (!recovered && isAuthority && characterMotor)
            { characterMotor.velocity = Vector3.zero; characterMotor.Motor.ForceUnground(0.1f); }
            // The gate ends 0.15 s after the blast time: 0.15 s for a miss, and hold + 0.15
            // otherwise.
            if (NetworkServer.active && !ended && fixedAge >= (miss ? 0.15f : hold + 0.15f)) EndGate();
            // The state lasts hold + 0.8 s, which is 0.8 s for a miss.
            if (isAuthority && fixedAge >= hold + Recover) outer.SetNextStateToMain();
        }

        private void EndGate()
        {
            ended = true;
            GuyGates.EndEighth(characterBody, true, kick ? "Night Guy kick" : miss ? "Night Guy miss" : "Night Guy terrain");
        }
        public override void OnExit()
        {
            // An early exit still fires the blast and ends the gate, so each impact resolves
            // exactly once.
            if (!blasted) Blast();
            if (aura) aura.End(0.35f);
            if (NetworkServer.active && !ended) EndGate();
            var v = CharVisual.Find(characterBody);
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }
        /// <summary>
        /// Until 0.5 s past the hold only death can interrupt. After that, anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge > hold + 0.5f ? InterruptPriority.Any : InterruptPriority.Death;
        /// <summary>
        /// All four fields are synced so remote copies take the same kick, terrain or miss branch.
        /// </summary>
        public override void OnSerialize(NetworkWriter w)
        { base.OnSerialize(w); w.Write(dir); w.Write(point); w.Write(kick); w.Write(miss); }
        public override void OnDeserialize(NetworkReader r)
        { base.OnDeserialize(r); dir = r.ReadVector3(); point = r.ReadVector3(); kick = r.ReadBoolean(); miss = r.ReadBoolean(); }
    }
}
