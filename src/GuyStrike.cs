/*
 * Runs the M1 combo as a series of entity states. Each GuyStrike plays one row from Chains.All,
 * lands its hit on the server at a timed point, and then either hands over to a fresh GuyStrike
 * when a press was queued or returns to the main state. GuyComboMemory sits on the body and
 * carries the chain and the next stage between these states, starting over after a finisher or
 * when too much time has passed. The authority picks the chain, stage, yaw and pitch on entry and
 * sends them through OnSerialize, so other peers rebuild the same strike. Every timing is
 * multiplied by Scale, which grows with the speed tuning and the chain time and shrinks with
 * attack speed.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>Where the body is in its active chain, kept between strikes.</summary>
    public sealed class GuyComboMemory : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The chain that next refers to; OnEnter replaces it only when the chain starts over.
        /// </summary>
        public Chain chain;
        /// <summary>Which declared strike comes next, from zero.</summary>
        public int next;
        /// <summary>Game time the last strike ended, for the window-based reset.</summary>
        public float lastEnd = -9f;
        /// <summary>
        /// Returns the existing memory or adds one; a new memory has next 0 and lastEnd -9, so the
        /// first strike always starts a fresh chain.
        /// </summary>
        public static GuyComboMemory For(RoR2.CharacterBody b) { return b.GetComponent<GuyComboMemory>() ?? b.gameObject.AddComponent<GuyComboMemory>(); }
        /// <summary>
        /// Does nothing for a missing body; otherwise the next OnEnter picks a new chain from the
        /// current form and ground contact.
        /// </summary>
        public static void Reset(RoR2.CharacterBody b) { if (!b) return; var m = For(b); m.next = 0; m.lastEnd = -9; }
    }

    /// <summary>One strike of the active chain. Plays the strike's declared clip, lands damage at
    /// its declared frame with the declared force, and queues the next M1 press.</summary>
    public sealed class GuyStrike : BaseSkillState
    {
        public int stage;   // synced: position in the chain
        public Chain chain; // synced
        /// <summary>
        /// Set only by the previous strike when it queues this one, and passed to OneClick; it is
        /// not serialized.
        /// </summary>
        public bool chained; // true: follows straight on from the previous strike
        /// <summary>
        /// Not sent over the network; each peer looks it up from chain and stage in OnEnter.
        /// </summary>
        Strike sp;          // this stage, looked up on both peers
        float duration;     // seconds
        float hitAge;       // seconds to the pivot
        float enterFixed;   // fixed time at entry
        float yaw, pitch;   // synced, where the blow lands
        /// <summary>
        /// fired marks the main hit as done, queued holds a buffered press, slowLifted stops the
        /// slow being cleared twice, and grounded records ground contact at entry for the backfist
        /// stop.
        /// </summary>
        bool fired, queued, slowLifted, grounded;
        /// <summary>
        /// Counts the entries of the extra array already dealt, so that each extra frame lands
        /// once.
        /// </summary>
        int extraFired;
        Gesture gest;
        OneClick click;
        /// <summary>How long one chain runs, for spacing the initial M1 cooldown into it.</summary>
        public static float ChainTime(Chain c) { return c == Chain.EighthAir ? Tuning.M1EighthAirTime.Value : (c == Chain.EighthGround ? Tuning.M1EighthTime.Value : (c == Chain.SeventhGround || c == Chain.SeventhAir ? Tuning.M1SeventhTime.Value : 1f)); }
        /// <summary>
        /// With M1Speed 1, a chain time of 1 and attack speed 2, Scale is 0.5 and every timing
        /// halves; attack speed is floored at 0.1 so Scale stays finite.
        /// </summary>
        float Scale { get { return Tuning.M1Speed.Value * ChainTime(chain) / Mathf.Max(0.1f, attackSpeedStat); } }
        /// <summary>Fraction of the window at which a queued press chains, fraction from which a
        /// press is buffered, and seconds after which the chain starts over.</summary>
        public static float ChainAt = 0.7f, BufferFrom = 0.2f, ResetAfter = 0.75f;
        /// <summary>Multiplier on every authored yaw: 1 turns the way the pose declares.</summary>
        public static float YawFix = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            if (isAuthority)
            {
                var mem = GuyComboMemory.For(characterBody);
                bool onGround = characterMotor && characterMotor.isGrounded;
                // A stage of zero, left by a finisher or Reset, also starts over, so a form change
                // or landing only changes the chain between full chains.
                if (Time.time - mem.lastEnd > ResetAfter || mem.next == 0)
                { mem.chain = Chains.Pick(GuyGates.Form(characterBody), onGround); mem.next = 0; }
                chain = mem.chain; stage = mem.next;
                var dir = GetAimRay().direction;
                // The strike direction follows where the player is looking, vertically as well.
                pitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
                // The vertical part is removed for yaw; when aiming straight up or down, the
                // facing direction is used, or world forward if there is none.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) dir = characterDirection ? characterDirection.forward : Vector3.forward;
                // Atan2(x, z) gives 0 degrees along +z, which matches the Quaternion.Euler(0, yaw,
                // 0) * forward used everywhere below.
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            }
            // This runs on every peer; non-authority peers already hold stage and chain from
            // OnDeserialize, and the clamp keeps any stage inside the row.
            var strikes = Chains.All[(byte)chain]; stage = Mathf.Clamp(stage, 0, strikes.Length - 1); sp = strikes[stage];
            float pre = (sp.hit - sp.s) / 30f;
            float post = (sp.e - sp.hit) / 30f;
            // The hit lands at 80% of the authored windup, but never sooner than 0.06 s before
            // scaling.
            hitAge = Mathf.Max(0.06f, pre * 0.8f) * Scale;
            // For cmb00 at Scale 1: pre and post are both 0.167, so hitAge is 0.133 and duration
            // is 0.133 + 0.167 + 0.1 = 0.4; a finisher also adds its hold.
            duration = hitAge + (Mathf.Max(0.1f, post) + sp.hold * (sp.fin ? 1f : 0f) + 0.1f) * Scale;
            // Fixed time at entry anchors the M1Gate opening time set at the hit.
            enterFixed = Time.fixedTime;
            click = new OneClick(chained);
            grounded = characterMotor && characterMotor.isGrounded;
            if (characterDirection) characterDirection.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.3f, false);
            // Only ground chains slow the body; OnExit clears the slow unless another GuyStrike
            // follows.
            if (!Chains.Air(chain))
                ComboSlow.Set(characterBody, duration);

            var v = CharVisual.Find(characterBody);
            // Without the clip there is no gesture or speed lines, but the hit timing is
            // unchanged.
            var hasClip = v != null && v.Anim != null && v.Anim[sp.clip] != null;
            if (hasClip)
            {
                // The clip plays from start to end frame over hitAge plus 95% of the scaled post,
                // and hitFrac marks where the hit falls; for cmb00 at Scale 1, toHit is about
                // 0.292 and hitFrac about 0.457.
                float toHit = hitAge + post * Scale * 0.95f;
                // The tail frames play at 1.5 times the authored rate; for cmb00 that is (22 - 10)
                // / 30 / 1.5 = 0.267 s.
                float tail = (sp.tail - sp.e) / 30f / 1.5f * Scale;
                gest = new Gesture
                {
                    clip = sp.clip, startF = sp.s, endF = sp.e, hitF = sp.hit, hitFrac = hitAge / toHit,
                    tailF = sp.tail, tailSeconds = tail, holdSeconds = sp.hold * Scale, playSeconds = toHit,
                    duration = toHit + sp.hold * Scale + tail + 0.08f,
                    fadeIn = Mathf.Min(0.06f, hitAge * 0.5f), fadeOut = 0.14f,
                    fullBodyWhenStill = true, commit = sp.fin,
                    yawDeg = sp.yaw * YawFix
                };
                {
                    gest.legsFrom = 0f; gest.legsUntil = toHit + sp.hold * Scale + tail * 0.6f;
                    // The blend is the smaller of 0.08 * Scale and 60% of hitAge, floored at 0.03
                    // s.
                    v.PlayGesture(gest, Mathf.Max(0.03f, Mathf.Min(0.08f * Scale, hitAge * 0.6f)));
                }
                // The form for the speed lines comes from the chain's place in the enum.
                SpeedLines.Attach(v, chain >= Chain.EighthGround ? GuyForm.Eighth : (chain >= Chain.SeventhGround ? GuyForm.Seventh : GuyForm.None), hitAge + 0.14f);
            }
            Snd.Sfx(sp.heavy ? "SwingL" : (sp.kick ? "SwingK" : "SwingS"), gameObject);
            if (sp.fin) PrimaryVoice.Swing(characterBody, stage, stage, "Atk3", 0.7f);
            else if (stage == 0) PrimaryVoice.Swing(characterBody, 0, 9, "Atk1", 0.5f);
            if (Chains.Air(chain) && characterMotor && isAuthority)
            {
                // Only raises upward speed, to the row's lift or else 1.5, and never lowers a
                // faster rise.
                var vel = characterMotor.velocity; vel.y = Mathf.Max(vel.y, sp.lift > 0f ? sp.lift : 1.5f); characterMotor.velocity = vel;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                var v = characterMotor.velocity;
                if (Chains.Air(chain) && !characterMotor.isGrounded && fixedAge < duration)
                {
                    // Float while the air chain resolves, taking part of gravity back.
                    float hang = Tuning.M1AirHang.Value;
                    // Physics.gravity.y is negative, so this adds back (1 - hang) of gravity each
                    // step; with hang 0.25, three quarters of the pull is cancelled.
                    v.y += -Physics.gravity.y * (1f - hang) * Time.fixedDeltaTime;
                    // Axe and flurry keep their full fall speed; other air strikes fall no faster
                    // than 3 per second.
                    if (sp.fx != "axe" && sp.fx != "flurry") v.y = Mathf.Max(v.y, -3f);
                }
                // The axe drives the body down at least 24 per second from 70% of the windup until
                // it lands.
                if (sp.fx == "axe" && fixedAge >= hitAge * 0.7f && !characterMotor.isGrounded)
                    v.y = Mathf.Min(v.y, -24f);
                if (sp.carry > 0f && fixedAge < hitAge + 0.05f)
                {
                    // Dividing by Scale, floored at 0.3, keeps the covered distance about the
                    // same: carry 4 gives speed 4 at Scale 1 and 8 at Scale 0.5.
                    var along = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * sp.carry / Mathf.Max(0.3f, Scale);
                    v.x = along.x; v.z = along.z;
                }
                // The backfist stops horizontal motion late in the windup, but only if the strike
                // began on the ground and the body is still grounded.
                if (sp.fx == "backfist" && grounded && characterMotor.isGrounded && fixedAge >= hitAge * 0.7f)
                { v.x = 0f; v.z = 0f; }
                characterMotor.velocity = v;
            }
            // Extra frames use the same 0.8 timing as the main hit, and the loop can deal several
            // in one step; the flurry frames 4 and 12 fall at about 0.107 and 0.32 s at Scale 1.
            if (sp.extra != null)
                while (extraFired < sp.extra.Length && fixedAge >= Mathf.Max(0.02f, (sp.extra[extraFired] - sp.s) / 30f * 0.8f * Scale))
                {
                    extraFired++;
                    // The count advances on every peer, but only the server deals damage.
                    if (NetworkServer.active) Hit(false, sp.fx == "flurry" ? Tuning.M1FlurryExtra.Value : 0.45f);
                }
            if (!fired && fixedAge >= hitAge)
            {
                fired = true;
                if (NetworkServer.active) Hit(true, 1f);
                // Finishers briefly pause the gesture at impact, longer when heavy.
                if (sp.fin && gest != null) gest.Pause(sp.heavy ? 0.07f : 0.045f);
                GuyFx.StrikeFx(characterBody, sp, chain, yaw, pitch);
                // Remember the next strike and when this one ends, and open the M1 gate for it.
                if (isAuthority)
                {
                    var mem = GuyComboMemory.For(characterBody);
                    // A finisher sets next to zero, so the next OnEnter starts a new chain.
                    mem.next = sp.fin ? 0 : stage + 1;
                    // Projects lastEnd to the expected end time, so the reset window counts from
                    // the end of the strike, not from the hit.
                    mem.lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    // Opens at the same ChainAt fraction that allows a queued chain below, plus
                    // one and a half fixed steps.
                    M1Gate.Set(characterBody, enterFixed + duration * ChainAt + Time.fixedDeltaTime * 1.5f);
                }
            }
            // Presses before the BufferFrom fraction are not buffered; once queued, the flag stays
            // set.
            if (isAuthority && click.Queue(inputBank.skill1, fixedAge > duration * BufferFrom)) queued = true;
            // Sprinting cancels only after the hit and never on a finisher; lastEnd is set now, so
            // the stored next stage survives for ResetAfter.
            if (isAuthority && fired && characterBody.isSprinting && !sp.fin)
            {
                // Sprinting cancels the chain back to the main state.
                GuyComboMemory.For(characterBody).lastEnd = Time.time;
                outer.SetNextStateToMain();
                return;
            }
            // A threshold of 0.04 on the squared length means a move input longer than 0.2.
            if (isAuthority && fired && !queued && !slowLifted && inputBank.moveVector.sqrMagnitude > 0.04f && !sp.fin)
            {
                // Moving during the gap lifts the chain slow.
                slowLifted = true; ComboSlow.Set(characterBody, 0f);
            }
            // The strike ends at duration, or early at the ChainAt fraction when a press is queued
            // and the hit has landed; the new GuyStrike reads its stage from memory.
            if (isAuthority && (fixedAge >= duration || (queued && fired && fixedAge >= duration * ChainAt)))
            {
                GuyComboMemory.For(characterBody).lastEnd = Time.time;
                if (queued) outer.SetNextState(new GuyStrike { chained = true });
                else outer.SetNextStateToMain();
            }
        }

        void Hit(bool main, float mul)
        {
            var body = characterBody;
            var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            bool air = Chains.Air(chain);
            // Labels the damage, for example M1.BaseGround.1, with the stage counted from one.
            Combat.Source = "M1." + chain.ToString() + "." + (stage + 1);
            // Pitch is negated because a positive x angle in Euler tilts forward downward; it is
            // clamped to 70 degrees either way.
            var aim = Quaternion.Euler(-Mathf.Clamp(pitch, -70f, 70f), yaw, 0f) * Vector3.forward;
            // The Seventh and Eighth chains reach 1.1 and 1.2 times farther, by enum order.
            float reach = Tuning.M1Reach.Value * sp.reachMul * (chain >= Chain.EighthGround ? 1.2f : (chain >= Chain.SeventhGround ? 1.1f : 1f));
            var front = Combat.Front(body, body.footPosition, dir, reach, 62f, air ? -3.5f : -1.2f, air ? 4.5f : 3.2f);
            // Aerial strikes, and strikes aimed steeply, also reach along the aim.
            var hit = new Dictionary<HealthComponent, HurtBox>();
            // Keying by HealthComponent means a target with several hurt boxes is hit once; later
            // searches only add targets not already found.
            foreach (var h in front) hit[h.healthComponent] = h;
            if (air || Mathf.Abs(pitch) > 25f)
                foreach (var h in Combat.Around(body, body.corePosition + aim * reach * 0.55f, reach * 0.7f, false))
                    if (!hit.ContainsKey(h.healthComponent)) hit[h.healthComponent] = h;
            if (air && sp.fin && main)
            {
                foreach (var h in Combat.Cone(body, body.corePosition, aim, reach * 1.7f, 45f, true))
                    if (!hit.ContainsKey(h.healthComponent)) hit[h.healthComponent] = h;
                // An aerial finisher also strikes all around the body.
                foreach (var h in Combat.Around(body, body.corePosition, reach * 0.9f, false))
                    if (!hit.ContainsKey(h.healthComponent)) hit[h.healthComponent] = h;
            }
            // The damage factor is shared by every target; extra hits pass a lower mul.
            float dmg = (sp.fin ? Tuning.M1FinisherDamage.Value : Tuning.M1Damage.Value) * mul * (chain >= Chain.EighthGround ? Tuning.M1EighthMul.Value : (chain >= Chain.SeventhGround ? Tuning.M1SeventhMul.Value : 1f));
            // One crit roll covers every target of this hit.
            bool crit = body.RollCrit();
            int struck = 0;
            HurtBox nearestHb = null;
            float nearestD = float.MaxValue;
            foreach (var hb in hit.Values)
            {
                var point = Combat.Point(hb, body.corePosition);
                var hc = hb.healthComponent;
                var hbBody = hc.body;
                bool heavy = Combat.IsHeavy(hbBody);
                var force = dir * 600f;
                if (main && sp.fin)
                {
                    // Axe and flurry push down, spin and heel push steeply up, and other finishers
                    // push slightly up; plain hits push flat at 600.
                    if (sp.fx == "axe" || sp.fx == "flurry") force = (dir * 0.3f + Vector3.down).normalized * Tuning.M1Shove.Value;
                    else if (sp.fx == "spin" || sp.fx == "heel") force = (dir + Vector3.up * 0.6f).normalized * Tuning.M1Shove.Value;
                    else force = (dir + Vector3.up * 0.35f).normalized * Tuning.M1Shove.Value;
                }
                else if (sp.lift > 0f && main) force = (dir * 0.3f + Vector3.up).normalized * 1600f;
                else if (air) force = (aim * 0.5f + Vector3.up * 0.5f) * 500f;
                Combat.Source = "M1." + chain.ToString() + "." + (stage + 1);
                Combat.Big = main && sp.fin;
                // Extra hits carry half the proc coefficient.
                if (Combat.Deal(body, hb, point, dmg, Tuning.M1Proc.Value * (main ? 1f : 0.5f) * (chain >= Chain.EighthGround ? Tuning.M1EighthProc.Value : 1f), crit, force, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary))
                {
                    struck++;
                    float sqrDist = (point - body.corePosition).sqrMagnitude;
                    // The nearest struck point becomes the anchor for the finisher effects below.
                    if (sqrDist < nearestD) { nearestD = sqrDist; nearestHb = hb; }
                    // Backfist, heel and spin finishers throw what they strike.
                    if (main && sp.fin && !heavy && hc.alive && (sp.fx == "backfist" || sp.fx == "heel" || sp.fx == "spin"))
                        hc.TakeDamageForce(force * 0.6f, true, true);
                    // Axe and flurry finishers drive what they strike downward.
                    if (main && sp.fin && !heavy && (sp.fx == "axe" || sp.fx == "flurry") && hbBody && hbBody.characterMotor)
                        hbBody.characterMotor.velocity = new Vector3(hbBody.characterMotor.velocity.x * 0.3f, -22f, hbBody.characterMotor.velocity.z * 0.3f);
                }
            }
            // Cleared after the loop so later damage is not marked big.
            Combat.Big = false;
            // Finisher meter is granted only when at least one target was struck.
            if (main && sp.fin && struck > 0) GuyGates.AddReady(body, Tuning.ReadyPerFinisher.Value, "M1 finisher " + chain.ToString());
            if (main && sp.fin)
            {
                // When nothing was struck, the effects anchor at 70% of reach in front of the
                // body.
                var at = nearestHb ? Combat.Point(nearestHb, body.corePosition) : body.corePosition + dir * reach * 0.7f;
                if (sp.fx == "heel")
                {
                    // The heel wave carries on along the line through what is behind the struck enemy.
                    var seen = new HashSet<HealthComponent>(); if (nearestHb) seen.Add(nearestHb.healthComponent);
                    var line = new List<HurtBox>();
                    // Only the nearest struck target is excluded; the wave deals 60% damage along
                    // 9 units with radius 2.4.
                    Combat.Capsule(body, at, at + dir * 9f, 2.4f, line, seen);
                    foreach (var h in line)
                    {
                        var p = Combat.Point(h, at);
                        Combat.Deal(body, h, p, dmg * 0.6f, 0.5f, crit, (dir + Vector3.up * 0.3f).normalized * 1800f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary);
                    }
                    Fx.Emit(GuyFx.PressureWave, at, 1f, at + dir * 9f, 7f);
                }
                else if (sp.fx == "axe")
                {
                    var ground = Combat.Ground(at, 30f);
                    // The blast is centered 60% of the way from the anchor to the ground point, at
                    // half damage.
                    Combat.Blast(body, Vector3.Lerp(at, ground, 0.6f), 4.5f, dmg * 0.5f, 0.5f, 1500f, DamageType.Generic, null, null, -0.6f, DamageSource.Primary, false);
                    Fx.Emit(GuyFx.PressureWave, ground, 0.7f, ground + Vector3.up, 17f);
                }
                else if (sp.fx == "airfist")
                {
                    // The air fist carries along the aim, held to a shallow slope.
                    var seen = new HashSet<HealthComponent>();
                    var line = new List<HurtBox>();
                    var s = body.corePosition;
                    var fwd = aim;
                    // The aim's vertical part is held between -0.3 and 0.5 before normalizing, so
                    // the line never points steeply.
                    fwd.y = Mathf.Clamp(fwd.y, -0.3f, 0.5f); fwd.Normalize();
                    Combat.Capsule(body, s, s + fwd * 16f, 2.6f, line, seen);
                    foreach (var h in line)
                    {
                        // Targets already struck by the main hit are skipped.
                        if (!hit.ContainsKey(h.healthComponent))
                            Combat.Deal(body, h, Combat.Point(h, s), dmg * 0.8f, 0.6f, crit, (fwd + Vector3.up * 0.25f).normalized * 2600f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary);
                    }
                    Fx.Emit(GuyFx.PressureWave, s + fwd * 0.8f, 1.2f, s + fwd * 16f, 8f);
                }
            }
        }

        public override void OnExit()
        {
            // The slow is kept when another GuyStrike follows, so it spans the whole chain.
            if (!(outer.nextState is GuyStrike)) ComboSlow.Set(characterBody, 0f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // The windup can only be interrupted by priority skills, and after the hit anything
            // can interrupt.
            return fired ? InterruptPriority.Any : (fixedAge < hitAge ? InterruptPriority.PrioritySkill : InterruptPriority.Skill);
        }

        /// <summary>
        /// Stage and chain go out as bytes, and the read order in OnDeserialize must match this
        /// write order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); w.Write((byte)chain); w.Write(yaw); w.Write(pitch); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); chain = (Chain)r.ReadByte(); yaw = r.ReadSingle(); pitch = r.ReadSingle(); }
    }
}
