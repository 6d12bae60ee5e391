using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>Primary Lotus: a kick sends the nearest enemy in front into the sky, he leaps after it, wraps it
    /// and drives it into the ground, and the landing blasts everything around. A heavy target is not kicked
    /// up: he rises above it and drops on it himself.</summary>
    public sealed class PrimaryLotus : BaseSkillState
    {
        public Vector3 dir;
        /// <summary>
        /// The target and whether it is heavy are chosen at authority and sent to the other peers
        /// through OnSerialize. An empty reference is a kick into nothing.
        /// </summary>
        public HurtBoxReference targetRef;
        public bool heavy;
        /// <summary>
        /// Reach and half angle of the search in front of him, the launch speed of the kicked enemy
        /// (he leaps after it at the same speed), the speed of the drive down, and the kick's share of
        /// LotusDamage.
        /// </summary>
        public static float Reach = 7f, HalfAngle = 50f, Launch = 24f, Drive = 45f, KickShare = 0.1f;
        private const float Kick = 0.18f, Rise = 0.45f, Wrap = 0.25f, DriveMax = 1.5f, Recover = 0.5f;
        private enum Phase { Kick, Rise, Wrap, Drive, Recover }
        private Phase phase;
        private float phaseAt, riseFor, spinFrom;
        private HurtBox target;
        private CharacterBody victim;
        private Vector3 fwd;
        private bool slammed;
        private ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 3f);
            Machines.StopWeapon(gameObject);
            if (isAuthority)
            {
                dir = GetAimRay().direction;
                Pick();
            }
            else target = targetRef.ResolveHurtBox();
            victim = target && target.healthComponent ? target.healthComponent.body : null;
            fwd = Aim.Flat(victim ? victim.corePosition - characterBody.corePosition : dir);
            if (isAuthority)
            {
                if (characterDirection) characterDirection.forward = fwd;
                if (characterMotor) characterMotor.moveDirection = Vector3.zero;
                Plugin.Log.LogInfo("MIGHTGUY_LOTUS start target=" + (victim ? victim.name : "-") + " heavy=" + heavy);
            }
            // The wind-up into the kick; against a heavy target only the crouch before the rise.
            Play("skl1_s1", 0, heavy ? 6 : 16, Kick);
            Lines.Lotus(characterBody);
        }

        /// <summary>
        /// The nearest enemy in sight in a wide cone along the aim. What can't be lifted (no motor,
        /// no rigidbody) is dropped on like a heavy one.
        /// </summary>
        private void Pick()
        {
            foreach (var h in Combat.Cone(characterBody, characterBody.corePosition, dir, Reach, HalfAngle, true))
            {
                var tb = h.healthComponent.body;
                target = h;
                targetRef = HurtBoxReference.FromHurtBox(h);
                heavy = !tb || Combat.IsHeavy(tb) || (!tb.characterMotor && !tb.rigidbody);
                return;
            }
            targetRef = new HurtBoxReference();
            heavy = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge - phaseAt;
            switch (phase)
            {
                case Phase.Kick:
                    if (isAuthority && characterMotor) Lunge();
                    if (fixedAge >= Kick) KickOff();
                    break;
                case Phase.Rise:
                    if (isAuthority && characterMotor) Follow(t);
                    if (t >= riseFor) Next(heavy ? Phase.Drive : Phase.Wrap);
                    break;
                case Phase.Wrap:
                    // He hangs at the top with the enemy wrapped up in front of him.
                    if (isAuthority && characterMotor) { characterMotor.Motor.ForceUnground(0.1f); characterMotor.velocity = Vector3.zero; }
                    Hold(Vector3.zero);
                    if (t >= Wrap) Next(Phase.Drive);
                    break;
                case Phase.Drive:
                    if (isAuthority && characterMotor) { characterMotor.Motor.ForceUnground(0.1f); characterMotor.velocity = DriveDir() * Drive; }
                    Hold(Vector3.down * Drive);
                    // Every peer finds the landing itself; only the server's deals damage.
                    if (Landed(out var p) || t >= DriveMax) Slam(p);
                    break;
            }
            if (isAuthority && ((phase == Phase.Recover && fixedAge - phaseAt >= Recover) || fixedAge >= 4f))
                outer.SetNextStateToMain();
        }

        // Spins him all the way down with the wrapped enemy.
        public override void Update()
        {
            base.Update();
            var v = CharVisual.Find(characterBody);
            if (v && phase == Phase.Drive && !heavy) v.SpinDeg = Mathf.Repeat((Time.time - spinFrom) * 1440f, 360f);
        }

        /// <summary>
        /// During the wind-up he closes on a light target to kicking distance; otherwise he plants.
        /// </summary>
        private void Lunge()
        {
            var vel = characterMotor.velocity;
            if (victim && !heavy)
            {
                var to = victim.corePosition - characterBody.corePosition; to.y = 0f;
                // Spread over the wind-up's time left, capped at 30 m/s.
                float speed = Mathf.Clamp((to.magnitude - Gap()) / Mathf.Max(Time.fixedDeltaTime, Kick - fixedAge), 0f, 30f);
                to = to.sqrMagnitude > 0.0001f ? to.normalized * speed : Vector3.zero;
                vel.x = to.x; vel.z = to.z;
            }
            else { vel.x *= 0.5f; vel.z *= 0.5f; }
            if (!characterMotor.isGrounded) vel.y = Mathf.Max(vel.y, -1f);
            characterMotor.velocity = vel;
        }

        private void KickOff()
        {
            var b = characterBody;
            if (!victim)
            {
                // Nothing in reach: the kick goes into the air and he recovers.
                Snd.Sfx("SwingK", gameObject);
                Next(Phase.Recover);
                if (isAuthority) Plugin.Log.LogInfo("MIGHTGUY_LOTUS miss");
                return;
            }
            if (heavy)
            {
                // He jumps so that the top of his jump lies 4 m over the top of the target (and
                // at least 6 m over his feet), and reaches it at the end of the rise.
                float g = Mathf.Max(1f, -Physics.gravity.y);
                float top = Combat.Point(target, victim.corePosition + Vector3.up * 100f).y;
                float h = Mathf.Clamp(top + 4f - b.footPosition.y, 6f, 30f);
                float up = Mathf.Sqrt(2f * g * h);
                riseFor = up / g;
                if (isAuthority && characterMotor) { characterMotor.Motor.ForceUnground(0.1f); characterMotor.velocity = Vector3.up * up; }
                Snd.Sfx("Dash", gameObject);
            }
            else
            {
                riseFor = Rise;
                Snd.Sfx("SwingK", gameObject);
                if (NetworkServer.active)
                {
                    Combat.Source = "R.Lotus.kick"; Combat.Big = false;
                    Combat.Deal(b, target, Combat.Point(target, b.corePosition), Tuning.LotusDamage.Value * KickShare, 0.5f, b.RollCrit(),
                        Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    if (victim.healthComponent && victim.healthComponent.alive) Move(victim, Vector3.up * Launch);
                }
                // He leaps after it at the same speed, so the two climb together.
                if (isAuthority && characterMotor) { characterMotor.Motor.ForceUnground(0.1f); characterMotor.velocity = Vector3.up * Launch; }
            }
            Next(Phase.Rise);
        }

        /// <summary>
        /// Gravity shapes the climb; he only steers sideways, to end the rise right behind the
        /// kicked enemy, or right above the heavy one.
        /// </summary>
        private void Follow(float t)
        {
            if (!victim) return;
            var want = victim.corePosition - (heavy ? Vector3.zero : fwd * Gap());
            var to = want - characterBody.corePosition; to.y = 0f;
            var side = to / Mathf.Max(0.1f, riseFor - t);
            if (side.sqrMagnitude > 900f) side = side.normalized * 30f;
            var vel = characterMotor.velocity;
            vel.x = side.x; vel.z = side.z;
            characterMotor.velocity = vel;
        }

        /// <summary>
        /// Server: the wrapped enemy is kept just in front of him, moving with him.
        /// </summary>
        private void Hold(Vector3 with)
        {
            if (!NetworkServer.active || heavy || !victim || !victim.healthComponent || !victim.healthComponent.alive) return;
            var want = characterBody.corePosition + fwd * Gap();
            Move(victim, with + (want - victim.corePosition) * 15f);
        }

        private float Gap() => Mathf.Max(1.2f, characterBody.radius + (victim ? victim.radius : 0f) + 0.3f);

        private Vector3 DriveDir()
        {
            if (!heavy || !target || !target.healthComponent || !target.healthComponent.alive) return Vector3.down;
            var to = Combat.Point(target, characterBody.corePosition) - characterBody.footPosition;
            return to.sqrMagnitude > 0.01f ? to.normalized : Vector3.down;
        }

        /// <summary>
        /// The drive ends on the heavy target within a step of his feet, on ground within a step
        /// below them, or, at authority, once his motor is grounded. p falls back to the ground
        /// under him.
        /// </summary>
        private bool Landed(out Vector3 p)
        {
            var b = characterBody;
            float step = Drive * Time.fixedDeltaTime + 0.5f;
            if (heavy && target && target.healthComponent && target.healthComponent.alive)
            {
                var q = Combat.Point(target, b.footPosition);
                if ((q - b.footPosition).magnitude <= step) { p = q; return true; }
            }
            if (Physics.Raycast(b.footPosition + Vector3.up * 0.3f, Vector3.down, out var groundHit, step + 0.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { p = groundHit.point; return true; }
            p = Combat.Ground(b.footPosition, 8f);
            return isAuthority && characterMotor && characterMotor.isGrounded;
        }

        private void Slam(Vector3 p)
        {
            if (slammed) return;
            slammed = true;
            var b = characterBody;
            Next(Phase.Recover);
            float r = Tuning.LotusLandRadius.Value;
            // Damage comes before the looks, so nothing visual can cost the slam.
            if (NetworkServer.active)
            {
                // The driven target takes the full slam; the landing blast spares it.
                var once = new HashSet<HealthComponent>();
                bool hit = false;
                if (target && target.healthComponent && target.healthComponent.alive)
                {
                    once.Add(target.healthComponent);
                    Combat.Source = "R.Lotus"; Combat.Big = true;
                    hit = Combat.Deal(b, target, Combat.Point(target, p), Tuning.LotusDamage.Value, 1f, b.RollCrit(),
                        Vector3.down * 2000f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    // Let go, it lies where it was driven in.
                    if (!heavy && victim && victim.healthComponent.alive) Move(victim, Vector3.zero);
                }
                Combat.Source = "R.Lotus.land"; Combat.Big = false;
                // Raised half a metre so the floor under the point does not hide the targets.
                int blast = Combat.Blast(b, p + Vector3.up * 0.5f, r, Tuning.LotusDamage.Value * Tuning.LotusLandDamage.Value, 0.5f,
                    2500f, DamageType.Generic, once, null, 0.5f, DamageSource.Special, true);
                Plugin.Log.LogInfo("MIGHTGUY_LOTUS slam heavy=" + heavy + " target=" + (victim ? victim.name : "-") + " hit=" + hit
                                   + " blastHits=" + blast + " r=" + r);
            }
            var v = CharVisual.Find(b);
            if (v) { v.SpinDeg = 0f; v.HitStop(0.08f); }
            GuyFx.LotusLanding(p, r);
            Snd.Sfx("HitHeavy", gameObject);
            // Off a heavy target he springs back and up; off the ground he stays planted.
            if (isAuthority && characterMotor)
                characterMotor.velocity = heavy ? -fwd * 6f + Vector3.up * 12f : Vector3.zero;
        }

        private void Next(Phase p)
        {
            phase = p;
            phaseAt = fixedAge;
            if (p == Phase.Rise) Play("skl1_l1", 0, 12, riseFor);
            else if (p == Phase.Drive)
            {
                spinFrom = Time.time;
                // He dives onto a heavy target; the wrapped drive is the skl1 follow-through.
                if (heavy) Play("cmr02", 12, 16, 0.1f); else Play("skl1_n1", 0, 20, 0.3f);
            }
            else if (p == Phase.Recover)
            {
                if (slammed) Play("skl1_e1", 0, 30, Recover); else Play("skl1_e1", 8, 30, Recover);
            }
        }

        private void Play(string clip, float from, float to, float duration)
        {
            var v = CharVisual.Find(characterBody);
            if (!v) return;
            if (act != null) v.EndAction(act);
            act = new ActionPlay { clip = clip, startF = from, endF = to, duration = duration, holdEnd = true };
            v.PlayAction(act);
        }

        // Motors and rigidbodies take the velocity directly.
        private static void Move(CharacterBody tb, Vector3 vel)
        {
            if (tb.characterMotor)
            {
                tb.characterMotor.Motor.ForceUnground(0.1f);
                tb.characterMotor.velocity = vel;
            }
            else if (tb.rigidbody) tb.rigidbody.velocity = vel;
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v) { if (act != null) v.EndAction(act); v.SpinDeg = 0f; }
            base.OnExit();
        }

        /// <summary>
        /// Only death interrupts the technique; a quarter second into the recovery anything may.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => phase == Phase.Recover && fixedAge - phaseAt > 0.25f ? InterruptPriority.Any : InterruptPriority.Death;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); w.Write(targetRef); w.Write(heavy); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); targetRef = r.ReadHurtBoxReference(); heavy = r.ReadBoolean(); }
    }
}
