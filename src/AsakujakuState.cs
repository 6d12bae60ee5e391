using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>Asakujaku: the Sixth Gate opens for a moment, then punch bursts fly into a wide cone along the
    /// aim, one every BurstEvery, each hotter than the last until they are a fan of fire. Every burst takes
    /// the aim of its moment, so the barrage can be steered, into the sky as well.</summary>
    public sealed class Asakujaku : BaseSkillState
    {
        public Vector3 dir;
        /// <summary>
        /// The beat of the Sixth Gate opening before the first burst, the spacing of the bursts and
        /// the recovery after the last one. At 0.1 s a barrage of 2.1 s throws 21 bursts and one of
        /// 1.1 s throws 11, as the Pass 06 burst scale says.
        /// </summary>
        public static float Open = 0.2f, BurstEvery = 0.1f, Recover = 0.3f;
        private float seconds, range, half;
        private int bursts, fired, hits;
        private ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            // The Pass 06 length and reach supersede the older "Asakujaku" entries.
            seconds = Mathf.Max(BurstEvery, Tuning.AsakujakuSeconds6.Value);
            range = Mathf.Max(1f, Tuning.AsakujakuRange6.Value);
            half = Mathf.Clamp(Tuning.AsakujakuHalfAngle.Value, 1f, 89f);
            bursts = Mathf.Max(1, Mathf.RoundToInt(seconds / BurstEvery));
            GuyFall.Protect(characterBody, Open + seconds + Recover + 0.5f);
            Machines.StopWeapon(gameObject);
            if (isAuthority)
            {
                dir = GetAimRay().direction;
                Face();
                if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            }
            var v = CharVisual.Find(characterBody);
            if (v)
            {
                // The gate pose for the opening; the attack clip takes over with the first burst.
                act = new ActionPlay { clip = "awa0s", startF = 0, endF = 8, duration = Open, holdEnd = true };
                v.PlayAction(act);
                // The Sixth Gate's look lasts as long as the barrage.
                v.SixthUntil = Time.time + Open + seconds;
            }
            GuyFx.SixthCue(characterBody);
            Lines.Asakujaku(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The aim steers the barrage on every peer, since every peer draws the fan.
            var aim = GetAimRay().direction;
            if (aim.sqrMagnitude > 0.01f) dir = aim.normalized;
            if (isAuthority)
            {
                Face();
                if (characterMotor)
                {
                    // Planted on the ground; in the air he hangs, with the fall capped at 1.
                    var vel = characterMotor.velocity;
                    vel.x *= 0.8f; vel.z *= 0.8f;
                    if (!characterMotor.isGrounded) vel.y = Mathf.Max(vel.y, -1f);
                    characterMotor.velocity = vel;
                    characterMotor.moveDirection = Vector3.zero;
                }
            }
            var v = CharVisual.Find(characterBody);
            if (v && fired < bursts) { v.PoseAim = dir; v.PoseAimUntil = Time.time + 0.1f; }
            // A late step fires every burst that is due, so none is lost.
            while (fired < bursts && fixedAge >= Open + fired * BurstEvery)
            {
                int i = fired++;
                Burst(i);
                if (i == 0 && v)
                {
                    // skl1_atk1 frames 0-64 run once, from the first burst to the last.
                    if (act != null) v.EndAction(act);
                    act = new ActionPlay { clip = "skl1_atk1", startF = 0, endF = 64, duration = Mathf.Max(BurstEvery, (bursts - 1) * BurstEvery), holdEnd = true };
                    v.PlayAction(act);
                }
                if (fired == bursts && v)
                {
                    if (act != null) v.EndAction(act);
                    act = new ActionPlay { clip = "skl1_atk1", startF = 64, endF = 69, duration = Recover, holdEnd = true };
                    v.PlayAction(act);
                }
            }
            if (isAuthority && fired >= bursts && fixedAge >= Open + (bursts - 1) * BurstEvery + Recover)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// One burst: every target in the cone (terrain hides them) takes AsakujakuDamage x the
        /// Pass 06 burst scale. k runs 0..1 over the barrage and builds the fan; from halfway the
        /// dense flames join it.
        /// </summary>
        private void Burst(int i)
        {
            var b = characterBody;
            float k = bursts > 1 ? i / (float)(bursts - 1) : 1f;
            Vector3 o = b.corePosition + dir * 0.6f;
            if (NetworkServer.active)
            {
                // One crit roll covers every target of this burst.
                bool crit = b.RollCrit();
                Combat.Source = "C.Asakujaku." + (i + 1); Combat.Big = false;
                foreach (var h in Combat.Cone(b, o, dir, range, half, true))
                    if (Combat.Deal(b, h, Combat.Point(h, o), Tuning.AsakujakuDamage.Value * Tuning.AsakujakuBurstScale6.Value, 0.5f, crit,
                        dir * 400f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special)) hits++;
            }
            GuyFx.Fan(b, o, dir, range, half, k);
            if (k >= 0.5f) GuyFx.FanFlames(b, o, dir, range, half, k);
            Snd.Sfx("SwingS", gameObject);
        }

        private void Face()
        {
            var flat = dir; flat.y = 0f;
            if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v)
            {
                if (act != null) v.EndAction(act);
                // A barrage cut short closes the Sixth Gate with it.
                v.SixthUntil = Mathf.Min(v.SixthUntil, Time.time);
            }
            if (NetworkServer.active)
                Plugin.Log.LogInfo("MIGHTGUY_ASAKUJAKU bursts=" + fired + "/" + bursts + " hits=" + hits + " seconds=" + seconds.ToString("0.0")
                                   + " range=" + range.ToString("0.0") + " half=" + half.ToString("0"));
            base.OnExit();
        }

        /// <summary>
        /// Until the last burst, only PrioritySkill moves can cut in; its recovery yields to
        /// anything.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired < bursts ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }
}
