/*
 * Plays one punch of the Sekizo chain. The authority picks the chain index from SekizoMemory and
 * plays that cast's clip. At 0.14 s it sweeps a capsule along the aim, shortened by terrain, and
 * the server damages every hurt box inside. The state ends at 0.34 s. The index is sent with dir,
 * so other copies play the same clip.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>One punch of the chain. The five cast clips cycle; a press inside the window continues the
    /// chain. The hit is a capsule along the aim, cut short by terrain.</summary>
    public sealed class SekizoPunch : BaseSkillState
    {
        public Vector3 dir;
        public int n;                  // 0..4 at authority
        private const float Hit = 0.14f, Dur = 0.34f;
        private bool fired;
        private static readonly string[] Clips =
        { "awsptypespt00", "awsptypespt01", "awsptypespt02", "awsptypespt03", "awsptypespt04" };
        private static readonly float[] StartF = { 6, 3, 9, 3, 3 };     // start frame per cast
        private static readonly float[] HoldEndF = { 15, 12, 18, 12, 9 }; // hold end frame per cast
        private ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            Machines.StopWeapon(gameObject);
            if (isAuthority)
            {
                dir = GetAimRay().direction;
                var m = SekizoMemory.For(characterBody);
                // prevPunch is compared rather than lastPunch, because SekizoSkillDef.OnExecute
                // has already set lastPunch to now. With a window of 1, presses 1.3 s apart
                // continue the chain; after cast 4 the index wraps to 0.
                n = (Time.time - m.prevPunch) < (Tuning.SekizoWindow.Value + 0.5f) ? (m.count + 1) % 5 : 0;
                m.count = n;
                var flat = dir; flat.y = 0f;
                if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            var v = CharVisual.Find(characterBody);
            // The clamp keeps the table lookups in range.
            int cast = Mathf.Clamp(n, 0, 4);
            if (v)
            {
                act = new ActionPlay
                {
                    clip = Clips[cast], startF = StartF[cast], endF = HoldEndF[cast] + 4, duration = Dur, holdEnd = false
                };
                v.PlayAction(act);
            }
            if (isAuthority && characterMotor && !characterMotor.isGrounded)
                characterMotor.velocity = -dir * 4f + Vector3.up * 9f;
            Snd.Sfx("SwingL", gameObject);
            // The voice line plays only when a chain starts.
            if (n == 0) Lines.Sekizo(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && !characterMotor.isGrounded && fixedAge > 0.1f)
            {
                var vel = characterMotor.velocity; vel.y = Mathf.Max(vel.y, -2f); characterMotor.velocity = vel;
            }
            if (!fired && fixedAge >= Hit)
            {
                fired = true;
                var b = characterBody;
                // The capsule starts 0.8 m ahead of the core.
                Vector3 p = b.corePosition + dir * 0.8f;
                float len = Tuning.SekizoRange.Value;
                // Terrain cuts the reach to the hit distance + 1.5, with a minimum of 3, never past
                // the range. A wall 1 m away gives 3, and one 5 m away gives 6.5.
                if (Physics.SphereCast(b.corePosition, 0.5f, dir, out var hit, len, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    len = Mathf.Min(len, Mathf.Max(3f, hit.distance + 1.5f));
                GuyFx.SekizoPrism(p, dir, len, Tuning.SekizoWidth.Value);
                Snd.Sfx("SekizoPunch", gameObject);
                if (NetworkServer.active)
                {
                    var hits = new List<HurtBox>();
                    // A fresh set per punch means no target is filtered out because an earlier
                    // punch hit it.
                    Combat.Capsule(b, p, p + dir * len, Tuning.SekizoWidth.Value, hits,
                        new System.Collections.Generic.HashSet<HealthComponent>());
                    bool crit = b.RollCrit();
                    // The source label carries the punch number, 1 to 5.
                    Combat.Source = "C.Sekizo." + (n + 1); Combat.Big = true;
                    foreach (var h in hits)
                        Combat.Deal(b, h, Combat.Point(h, p), Tuning.SekizoDamage.Value, 1f, crit,
                            dir * 3500f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
            }
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }

        /// <summary>
        /// Before the hit lands, only priority skills can interrupt. After it lands, ordinary
        /// skills can too.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        /// <summary>
        /// n travels as a single byte.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); w.Write((byte)n); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); n = r.ReadByte(); }
    }
}
