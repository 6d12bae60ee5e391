using EntityStates;
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    // Keeps the character from standing on other bodies, and keeps the camera from being buried in large bodies.
    public sealed class GuyBodyGuard : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;
        private EntityStateMachine bodyEsm;

        public static bool CamGuard = false;
        public static float CamLiftBelow = 1.2f;   // lift to this far below the horizontal plane through his core
        public static float CamLiftMaxUp = 0.45f;  // ...only while the view points down steeper than this
        public static float CamMinPivot = 1.6f;    // never pull the camera nearer than this

        /// <summary>
        /// Shared by every instance. More than 16 overlapping colliders are not seen.
        /// </summary>
        private static readonly Collider[] buf = new Collider[16];

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            // The camera callbacks are static, so they are added once for all instances and never
            // twice.
            if (!hooked)
            {
                hooked = true;
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
            }
        }
        private static bool hooked;

        // The camera moved in PreCull is put back after rendering.
        private static Camera moved;
        private static Vector3 savedLocal;
        private static void PostRender(Camera cam)
        {
            if (cam && cam == moved) { cam.transform.localPosition = savedLocal; moved = null; }
        }

        // Standing on another body in the base state: unground him and slide him off it.
        private void FixedUpdate()
        {
            if (!body || !motor || !body.hasEffectiveAuthority) return;
            // Rising faster than 0.5 counts as a jump and is left alone.
            if (!motor.isGrounded || motor.velocity.y > 0.5f) return;
            if (!bodyEsm) bodyEsm = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Base state only.
            if (bodyEsm && !(bodyEsm.state is MightGuyMain)) return;
            Collider ground = motor.Motor.GroundingStatus.GroundCollider;
            if (!ground) return;
            var under = ground.GetComponentInParent<CharacterBody>();
            if (!under || under == body) return;
            Vector3 away = body.corePosition - under.corePosition;
            away.y = 0f;
            // With the two cores almost stacked (less than 0.1 apart horizontally), his facing is
            // used as the push direction.
            if (away.sqrMagnitude < 0.01f) away = body.transform.forward;
            away.Normalize();
            // Without this, grounding would snap him back onto the body on the next tick.
            motor.Motor.ForceUnground(0.1f);
            Vector3 v = motor.velocity;
            // Horizontal: move him off at walk speed.
            v.x = away.x * 7f;
            v.z = away.z * 7f;
            // A fall already faster than 2 is kept.
            v.y = Mathf.Min(v.y, -2f);   // no rising while sliding off
            motor.velocity = v;
        }

        private static void PreCull(Camera cam)
        {
            // Off by default; nothing on the camera is touched until CamGuard is set.
            if (!cam || !CamGuard) return;
            CameraRigController rig = null;
            foreach (var r in CameraRigController.readOnlyInstancesList)
                if (r && r.sceneCam == cam) { rig = r; break; }
            if (!rig || !rig.targetBody || !rig.targetBody.GetComponent<GuyBodyGuard>()) return;
            if (!rig.targetBody.healthComponent || !rig.targetBody.healthComponent.alive) return;
            CharacterBody b = rig.targetBody;
            var tr = cam.transform;
            Vector3 p = tr.position;
            Vector3 fwd = tr.forward;
            Vector3 target = b.corePosition + Vector3.up * 0.6f;

            // 1) Lift: a camera well below his core while the view points steeply gets raised towards his level.
            if (fwd.y > CamLiftMaxUp && p.y < b.corePosition.y - CamLiftBelow)
            {
                // With fwd.y at 0.45 the lift factor is 0.5, which goes halfway to the target
                // height. From fwd.y 0.675 the factor is 1, which is a full lift.
                float up = Mathf.InverseLerp(CamLiftMaxUp, 0.9f, fwd.y);
                p.y = Mathf.Lerp(p.y, b.corePosition.y - CamLiftBelow, Mathf.Clamp01(0.5f + up));
            }

            // 2) Is the camera inside a heavy body other than his?
            int count = Physics.OverlapSphereNonAlloc(p, 0.35f, buf, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            bool inside = false;
            for (int i = 0; i < count; i++)
            {
                var hb = buf[i] ? buf[i].GetComponent<HurtBox>() : null;
                if (hb && hb.healthComponent && hb.healthComponent.body && hb.healthComponent.body != b && Combat.IsHeavy(hb.healthComponent.body)) { inside = true; break; }
            }

            // 3) Pull: move the camera in front of the nearest other body between him and the camera.
            if (inside)
            {
                var d = p - target;
                float dist = d.magnitude;
                if (dist > 0.01f)
                {
                    Vector3 dir = d / dist;
                    // RaycastAll returns hits in no set order, so the nearest is found in the loop
                    // below.
                    RaycastHit[] hits = Physics.RaycastAll(target, dir, dist, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                    float nearest = dist;
                    foreach (var h in hits)
                    {
                        var hb = h.collider ? h.collider.GetComponent<HurtBox>() : null;
                        if (hb && hb.healthComponent && hb.healthComponent.body != b && h.distance < nearest) nearest = h.distance;
                    }
                    // Stops 0.35 in front of the hit, the probe radius, but never nearer to the
                    // target than CamMinPivot, even if that still leaves the camera inside the
                    // body.
                    p = target + dir * Mathf.Max(CamMinPivot, nearest - 0.35f);
                }
            }

            if ((p - tr.position).sqrMagnitude > 1e-6f)
            {
                // Save only on the first move of this camera, so that PostRender restores the
                // rig's own position and the shift does not build up.
                if (moved != cam) { moved = cam; savedLocal = tr.localPosition; }
                tr.position = p;
            }
        }
    }
}
