/*
 * Runs the Hirudora skill in timed phases: a sealing pose for Seal seconds, then a push clip for
 * Push seconds. At Seal + Push it spawns a HirudoraTiger ahead of the body and knocks the body
 * backward, and it returns to the main state at 1.2 s. The authority picks the aim direction and
 * sends it through OnSerialize, so other copies launch along the same dir. The tiger is a
 * component on a new object. It moves along dir in fixed steps, the server damages targets in its
 * lane, and End plays the blast and deals area damage.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MightGuyMod
{
    /// <summary>Hirudora: a sealing pose, a push, then the tiger launches ahead of the body and the body
    /// recoils.</summary>
    public sealed class Hirudora : BaseSkillState
    {
        /// <summary>
        /// origin is only filled in at launch. dir comes from the aim ray on the authority and from
        /// OnDeserialize elsewhere.
        /// </summary>
        public Vector3 origin, dir;
        private const float Dur = 1.2f;
        /// <summary>
        /// These are the phase lengths. With the defaults the seal runs from 0 to 0.36 s, the push
        /// from 0.36 to 0.5 s, and the launch happens at 0.5 s.
        /// </summary>
        public static float Seal = 0.36f, Push = 0.14f;
        public static float SealYaw = 65f;          // sealing-arm yaw during gather
        private bool launched;
        private bool pushing;
        private ActionPlay act;

        /// <summary>
        /// This is the launch time: 0.36 + 0.14 = 0.5 s with the defaults.
        /// </summary>
        private float Wind { get { return Seal + Push; } }

        public override void OnEnter()
        {
            base.OnEnter();
            GuyFall.Protect(characterBody, 1.5f);
            Machines.StopWeapon(gameObject);
            if (isAuthority)
            {
                // dir keeps the aim's pitch, so the tiger can fly up or down. Only its flattened
                // copy is used for facing.
                dir = GetAimRay().direction;
                var flat = dir; flat.y = 0f;
                // The 0.01 guard skips facing when the aim is nearly straight up or down, because
                // the flattened vector would then be close to zero and normalizing it would be
                // unstable.
                if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            var v = CharVisual.Find(characterBody);
            // The arm weight starts at 0 and Update ramps it in, so the sealing arm eases in
            // rather than snapping.
            if (v) { act = new ActionPlay { clip = "awa0s", startF = 2, endF = 4, duration = 0.12f, holdEnd = true, yaw = SealYaw }; v.PlayAction(act); v.ArmMode = 1; v.ArmW = 0f; v.ArmAim = dir; }
            Lines.Hirudora(characterBody);
            Snd.Sfx("HirudoraGather", gameObject);
            // An airborne caster gets a small upward push. FixedUpdate then zeroes horizontal
            // speed before the launch and caps the fall at 1 m/s.
            if (characterMotor && isAuthority && !characterMotor.isGrounded) characterMotor.velocity = Vector3.up * 2f;
        }

        // Arms follow the clips every frame.
        public override void Update()
        {
            base.Update();
            var v = CharVisual.Find(characterBody);
            if (!v) return;
            // During the seal the arm weight ramps from 0 to 1 over the first 0.1 s. At age 0.05
            // it is 0.5.
            if (age < Seal) { v.ArmMode = 1; v.ArmW = Mathf.Clamp01(age / 0.1f); return; }
            v.ArmMode = 2; v.ArmAim = dir;
            // The arm holds full weight until 0.95 s, then fades linearly to 0 at 1.2 s. At age
            // 1.075 the weight is 0.125 / 0.25 = 0.5.
            v.ArmW = age < Dur - 0.25f ? 1f : Mathf.Clamp01((Dur - age) / 0.25f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After the launch the hold keeps the recoil's horizontal speed.
            if (isAuthority && characterMotor && !characterMotor.isGrounded)
                characterMotor.velocity = new Vector3(launched ? characterMotor.velocity.x : 0, Mathf.Max(characterMotor.velocity.y, -1f), launched ? characterMotor.velocity.z : 0);
            // The pushing flag makes the clip swap happen once, on the first tick at or past Seal.
            if (!pushing && fixedAge >= Seal)
            {
                pushing = true;
                var v = CharVisual.Find(characterBody);
                // The sealing action is ended before the push clip starts. The push clip's
                // duration equals Push, so it reaches its held end frame at launch time.
                if (v) { if (act != null) v.EndAction(act); act = new ActionPlay { clip = "cmb01", startF = 3, endF = 6, duration = Push, holdEnd = true }; v.PlayAction(act); }
            }
            if (!launched && fixedAge >= Wind)
            {
                launched = true;
                // The spawn point is 2.4 m above the core and 5 m along the full aim. With a level
                // aim that puts it 5 m straight ahead.
                origin = characterBody.corePosition + Vector3.up * 2.4f + dir * 5f;
                HirudoraTiger.Launch(characterBody, origin, dir);
                Snd.Sfx("HirudoraLaunch", gameObject);
                // Only the server ends the gate. The tiger and the sound still run on every copy
                // that reaches this tick.
                if (NetworkServer.active) GuyGates.EndSeventh(characterBody, "Hirudora");
                if (isAuthority && characterMotor)
                {
                    var away = dir; away.y = 0f;
                    // The recoil uses the flattened aim without normalizing it, so pitch shortens
                    // it. A 60° upward aim leaves a flat length of 0.5 and a backward speed of 3
                    // m/s. Airborne bodies also get 3 m/s upward.
                    characterMotor.velocity = -away * 6f + Vector3.up * (characterMotor.isGrounded ? 0f : 3f);
                }
            }
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            // Arm mode 0 with weight 0 returns the arms to normal animation, however the state was
            // left.
            if (v) { if (act != null) v.EndAction(act); v.ArmMode = 0; v.ArmW = 0f; }
            base.OnExit();
        }
        /// <summary>
        /// Only death can interrupt the skill once it has started.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
        /// <summary>
        /// Only dir is synced. origin is recomputed from the body position at launch.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }

    /// <summary>The tiger. It flies straight, damages each target in its lane once, and blows up on terrain,
    /// a heavy target close to its centre, or at max range.</summary>
    public sealed class HirudoraTiger : MonoBehaviour
    {
        private CharacterBody owner;
        private Vector3 pos, dir;
        /// <summary>
        /// travelled is the distance covered so far. It gates the terrain check at 8 m and triggers
        /// the end at range.
        /// </summary>
        private float travelled, speed, range, radius;
        /// <summary>
        /// server is captured once at launch. done makes FixedUpdate inert after End.
        /// </summary>
        private bool server, done;
        /// <summary>
        /// The set is keyed by HealthComponent, so a target with several hurt boxes takes lane
        /// damage once. It only fills on the server, because !server short-circuits before Add.
        /// </summary>
        private readonly HashSet<HealthComponent> hitOnce = new HashSet<HealthComponent>();
        private HirudoraLook look;

        public static void Launch(CharacterBody owner, Vector3 origin, Vector3 dir)
        {
            var go = new GameObject("MightGuyHirudora");
            var t = go.AddComponent<HirudoraTiger>();
            // dir is normalized here, so speed and the step lengths are in metres.
            t.owner = owner; t.pos = origin; t.dir = dir.normalized;
            t.server = NetworkServer.active;
            t.speed = Tuning.HirudoraSpeed.Value; t.range = Tuning.HirudoraRange.Value; t.radius = Tuning.HirudoraRadius.Value;
            go.transform.position = origin;
            t.look = HirudoraLook.Make(go.transform, t.dir, t.radius);
        }

        private void FixedUpdate()
        {
            if (done) return;
            // This is the distance moved per physics tick. For example, a speed of 60 with 0.02 s
            // steps gives 1.2 m.
            float step = speed * Time.fixedDeltaTime;
            // terrain stops the tiger once it has cleared the caster
            if (travelled > 8f && Physics.SphereCast(pos, 0.7f, dir, out var wallHit, step + 0.5f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { End(wallHit.point - dir * 0.5f, "terrain"); return; }
            // The move happens only after the terrain check passes. The check looks step + 0.5 m
            // ahead, and End is placed 0.5 m short of the wall hit.
            pos += dir * step; travelled += step;
            transform.position = pos;
            // Without a living owner the lane is not checked, and the tiger flies on until range
            // ends it.
            if (owner)
                foreach (var h in Combat.Around(owner, pos, radius, false))
                {
                    // a heavy target near the centre sets it off on the spot
                    if (Combat.IsHeavy(h.healthComponent.body) && (Combat.Point(h, pos) - pos).magnitude < radius * 0.7f)
                    { End(Combat.Point(h, pos - dir * 2f), "large target"); return; }
                    // Non-server copies still run the heavy-target check above, so they end on the
                    // same target as the server. HashSet.Add returns false for a target already
                    // hit.
                    if (!server || !hitOnce.Add(h.healthComponent)) continue;
                    Combat.Source = "R.Hirudora.lane";
                    Combat.Deal(owner, h, Combat.Point(h, pos), Tuning.HirudoraLaneDamage.Value, 0.5f, owner.RollCrit(),
                        (dir + Vector3.up * 0.4f).normalized * 3200f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
            // Range is checked after this tick's lane damage, so targets met on the last step are
            // hit before the blast.
            if (travelled >= range) End(pos, "max range");
        }

        private void End(Vector3 p, string why)
        {
            // done is set first so later FixedUpdate ticks do nothing while the object waits to be
            // destroyed.
            done = true;
            if (look) look.Collapse(p);
            GuyFx.TigerPoint(p);
            // A local copy of dir is what the delayed blast-mesh callback captures.
            Vector3 d0 = dir;
            Later.Run(gameObject, TigerFx.PointBeat, () => GuyFx.HirudoraBlastMesh(p, d0, Tuning.HirudoraBlastRadius6.Value));
            if (owner) Snd.Sfx("HirudoraBlast", owner.gameObject);
            // The visuals run on every copy. The blast damage and the log happen only on the
            // server, and only while the owner exists.
            if (server && owner)
            {
                Combat.Source = "R.Hirudora.blast";
                var hits = Combat.Blast(owner, p, Tuning.HirudoraBlastRadius6.Value, Tuning.HirudoraDamage.Value,
                    1f, 4600f, DamageType.Generic, null, null, 0.5f, DamageSource.Special, false);
                Plugin.Log.LogInfo("MIGHTGUY_HIRUDORA end=" + why + " travelled=" + travelled.ToString("0.0")
                                   + " laneHits=" + hitOnce.Count + " blastHits=" + hits);
            }
            // The object stays 2.5 s after End, inert because done is set.
            Destroy(gameObject, 2.5f);
        }
    }
}
