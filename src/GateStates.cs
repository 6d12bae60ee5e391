using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    // Burst swing into the next gate: the Seventh from the base form, the Eighth otherwise.
    public sealed class GateOpen : BaseSkillState
    {
        /// <summary>
        /// BurstAt falls inside Duration. The wind-up clip lasts BurstAt + 0.05 = 0.6 s, so it ends
        /// just after the burst, and holdEnd keeps its last frame until exit.
        /// </summary>
        public static float Duration = 0.9f;
        public static float BurstAt = 0.55f;
        private bool burst;
        private ActionPlay act;
        private GuyForm from;
        // Launched off a charged press: skip the wind-up and go straight to the release swing.
        public bool fromCharge;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            // Read before Burst runs: OpenNext changes the form on the server, and both the
            // Seventh/Eighth choice and the later charge check need the form from before the
            // opening.
            from = GuyGates.Form(characterBody);
            GuyGates.MarkToggle(characterBody);
            if (fromCharge)
            {
                // The charge already wound up on screen, so play only the end of the swing and open at once.
                var vc = CharVisual.Find(characterBody);
                if (vc)
                {
                    act = new ActionPlay { clip = "awa0s", startF = 12, endF = 16, duration = 0.08f, holdEnd = true };
                    vc.PlayAction(act);
                }
                ComboSlow.Set(characterBody, 0.5f);
                // Set before the call so FixedUpdate does not burst a second time once fixedAge
                // reaches BurstAt.
                burst = true;
                Burst();
                Lines.GateCall(characterBody, GuyForm.Eighth);
                return;
            }
            var v = CharVisual.Find(characterBody);
            if (v)
            {
                act = new ActionPlay { clip = "awa0s", startF = 0f, endF = 16f, duration = BurstAt + 0.05f, holdEnd = true };
                v.PlayAction(act);
            }
            // Damp horizontal momentum in the air and keep a little lift.
            if (characterMotor && !characterMotor.isGrounded)
                characterMotor.velocity = new Vector3(characterMotor.velocity.x * 0.3f, Mathf.Max(characterMotor.velocity.y, 2f), characterMotor.velocity.z * 0.3f);
            ComboSlow.Set(characterBody, Duration);
            Snd.Sfx("GateGather", gameObject);
            // A default form counts as the base form, so this opens the Seventh; any other form
            // opens the Eighth.
            GuyFx.GateGather(characterBody, from == GuyForm.Base ? GuyForm.Seventh : GuyForm.Eighth);
            Lines.GateCall(characterBody, from == GuyForm.Base ? GuyForm.Seventh : GuyForm.Eighth);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Limit the fall speed for the whole swing.
            if (characterMotor && !characterMotor.isGrounded)
                characterMotor.velocity = new Vector3(characterMotor.velocity.x, Mathf.Max(characterMotor.velocity.y, -1.5f), characterMotor.velocity.z);
            if (!burst && fixedAge >= BurstAt) { burst = true; Burst(); }
            // The charged path skips the wind-up, so it ends at 0.5 s instead of Duration.
            if (isAuthority && fixedAge >= (fromCharge ? 0.5f : Duration))
            {
                // Still holding X after opening the Seventh from the base form: that hold is a charge into the Eighth.
                if (!fromCharge && from == GuyForm.Base && GuyGates.HoldingX(characterBody) && GuyGates.XHeld(characterBody) && GuyGates.Form(characterBody) == GuyForm.Seventh && GuyGates.EighthAvailable(characterBody))
                {
                    GuyGates.ChargeStarted(characterBody);
                    outer.SetNextState(new EighthCharge());
                    Plugin.Log.LogInfo("MIGHTGUY_GATE base hold -> Eighth charge");
                    return;
                }
                outer.SetNextStateToMain();
            }
        }

        private void Burst()
        {
            // Taken from the form held on entry, because OpenNext may already have changed the
            // current one.
            GuyForm next = from == GuyForm.Base ? GuyForm.Seventh : GuyForm.Eighth;
            // Only the server changes the gate and deals the blast; other copies play the effects
            // alone.
            if (NetworkServer.active)
            {
                GuyGates.OpenNext(characterBody);
                Combat.Source = "X.GateBurst";
                // Blast radius is 12 for the Eighth and 9 for the Seventh.
                Combat.Blast(characterBody, characterBody.corePosition, next == GuyForm.Eighth ? 12f : 9f,
                    1.5f, 0.5f, 2200f, DamageType.Generic, null, null, 0.5f, DamageSource.Special, true);
            }
            // Holding X with the Seventh is a charge, not a release: steam instead of the big gate burst.
            if (next == GuyForm.Seventh && isAuthority && GuyGates.HoldingX(characterBody) && GuyGates.XHeld(characterBody) && GuyGates.EighthAvailable(characterBody))
            {
                GuyFx.SteamPuff(characterBody.corePosition, Vector3.up * 3f, 2f, 0.5f, new Color(0.8f, 0.92f, 1f, 0.5f));
            }
            else
            {
                var v = CharVisual.Find(characterBody);
                if (v) v.HitStop(next == GuyForm.Eighth ? 0.16f : 0.11f);   // hang a beat on the release
                GuyFx.GateBurstMesh(characterBody, next);
                Snd.Sfx(next == GuyForm.Eighth ? "GateSting8" : "GateSting7", gameObject);
            }
            Snd.Sfx(next == GuyForm.Eighth ? "GateBurst8" : "GateBurst7", gameObject);
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            // act stays null when no visual was found on entry, and then there is nothing to end.
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt, so the burst and the gate change are never cut off halfway.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        /// <summary>
        /// Sent so that copies on other machines take the same path: no wind-up, and the burst
        /// happens at entry.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(fromCharge); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); fromCharge = r.ReadBoolean(); }
    }

    // Short wind-down that closes the open gate.
    public sealed class GateClose : BaseSkillState
    {
        private const float Duration = 0.25f;
        private bool done;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyGates.MarkToggle(characterBody);
            // The server closes the gate.
            if (NetworkServer.active)
            {
                GuyGates.EndSeventh(characterBody, "closed by X");
                done = true;
            }
            GuyFx.DustPuff(characterBody.corePosition, Vector3.up * 1.5f, 1.6f, 0.6f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any state may cut this wind-down short; the gate is already closed on entry.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
