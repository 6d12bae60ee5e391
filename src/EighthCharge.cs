using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// Hold X: the charge gathers while pulsing damage around you. Releasing X, leaving the Seventh form
    /// or having the Eighth already used cancels it; a full hold opens into GateOpen.
    /// Horizontal speed is damped while charging.
    public sealed class EighthCharge : BaseSkillState
    {
        public static float PulseEvery = 0.3f;

        public float heldSince;
        ActionPlay act;
        float pulseT, fxT, releasedFor;
        int pulses;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 2f);
            Machines.StopWeapon(gameObject);
            // arm windup into the guard; holdEnd so the guard stays set while the charge runs
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                act = new ActionPlay { clip = "awa0s", startF = 0f, endF = 12f, duration = .35f, holdEnd = true };
                cv.PlayAction(act);
            }
            Snd.Sfx("GateGather", gameObject);
            ComboSlow.Set(characterBody, 3f);
        }

        public float Progress { get { return GuyGates.HoldProgress(characterBody); } }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // damp horizontal movement and the fall while gathering
            if (characterMotor && isAuthority)
            {
                var v = characterMotor.velocity;
                // The damping is 0.7 per tick. After 10 ticks only about 3% of the horizontal
                // speed remains.
                v.x *= .7f; v.z *= .7f;
                // The fall is capped at -1.5 m/s. Rising speed is left alone.
                if (!characterMotor.isGrounded) v.y = Mathf.Max(v.y, -1.5f);
                characterMotor.velocity = v;
            }
            fxT += Time.fixedDeltaTime;
            // The effect ticks every 0.05 s, and its intensity fills over the first 0.9 s of the
            // state.
            if (fxT >= 0.05f) { fxT = 0f; GuyFx.EighthChargeTick(characterBody, Mathf.Clamp01(fixedAge / 0.9f)); }
            pulseT += Time.fixedDeltaTime;   // a shock every PulseEvery while gathering
            if (pulseT >= PulseEvery)
            {
                // Resetting to 0 drops the remainder, so pulses come at PulseEvery or slightly
                // longer.
                pulseT = 0f; pulses++;
                GuyFx.ChargePulse(characterBody, pulses);
                // Only the server deals damage. Every instance plays the pulse effect.
                if (NetworkServer.active)
                {
                    Combat.Source = "X.EighthCharge.pulse";
                    Combat.Blast(characterBody, characterBody.corePosition, Tuning.ChargePulseRadius.Value,
                        Tuning.ChargePulseDamage.Value, .25f, 900f, default, null, null, .4f, DamageSource.Special, false);
                }
            }
            if (!isAuthority) return;
            // Only the authority decides cancel and completion.
            if (GuyGates.XHeld(characterBody)) releasedFor = 0f;
            else releasedFor += Time.fixedDeltaTime;
            // a short grace so an input blink does not cancel the charge
            if (releasedFor > .1f || GuyGates.Form(characterBody) != GuyForm.Seventh || GuyGates.EighthUsed(characterBody))
            {
                // Both a form change and an already-used Eighth log as "form".
                Plugin.Log.LogInfo("MIGHTGUY_GATE Eighth charge cancelled (" + (releasedFor > .1f ? "X released" : "form") + ")");
                GuyGates.CancelHold(characterBody);
                outer.SetNextStateToMain();
                return;
            }
            if (GuyGates.HoldProgress(characterBody) >= 1f)
            { GuyGates.CancelHold(characterBody); outer.SetNextState(new GateOpen { fromCharge = true }); }
        }

        public override void OnExit()
        {
            var cv = CharVisual.Find(characterBody);
            if (cv && act != null) cv.EndAction(act);
            // the slow is held across GateOpen; every other exit releases it
            if (!(outer.nextState is GateOpen)) ComboSlow.Set(characterBody, 0f);
            base.OnExit();
        }
        /// <summary>
        /// Only inputs of PrioritySkill or higher can interrupt the charge.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
