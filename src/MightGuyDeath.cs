/*
 * On death, plays the death line and turns the character visual's bones into a jointed physics
 * ragdoll, seeded with the remote motion velocity when there is one. Ragdoll.Spawn first checks
 * that every listed bone exists and returns without changes otherwise. It then detaches the
 * presentation and stops the animation. Next it adds rigidbodies, capsules and joints parent
 * first, and ignores collisions with every character body. Corpses are kept in a static queue of
 * at most four, and each is also destroyed after 14 seconds. Ragdoll errors are logged, not
 * thrown, so the death state carries on.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    /// <summary>Death: plays the death line and hands the visual's skeleton to a physics ragdoll.</summary>
    public sealed class MightGuyDeath : EntityStates.GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var v = CharVisual.Find(characterBody);
            Snd.Voice(characterBody, "Death", 3f, false, 3, false);
            if (v)
            {
                try
                {
                    // Uses the remote motion velocity when the body has that component, and zero
                    // otherwise.
                    Ragdoll.Spawn(v, MightGuyRemoteMotion.For(characterBody) ? MightGuyRemoteMotion.For(characterBody).Velocity : Vector3.zero);
                }
                catch (Exception e) { Plugin.Log.LogWarning("MIGHTGUY_RAGDOLL " + e); }
            }
            else Plugin.Log.LogWarning("MIGHTGUY_RAGDOLL no visual");
        }
        /// <summary>
        /// Left empty so the base death animation does not move the bones the ragdoll now drives.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1F) { }
    }

    /// <summary>Turns the visual's skeleton into a physics ragdoll, keeping at most four corpses.</summary>
    public static class Ragdoll
    {
        /// <summary>
        /// Each entry is a bone and its parent, listed parent first, because the joint setup looks
        /// up the parent's rigidbody by name; the empty parent marks the pelvis as the unjointed
        /// root.
        /// </summary>
        static readonly string[][] parts = new string[][]
        {
            new[]{"pelvis",""},new[]{"spine1","pelvis"},new[]{"head","spine1"},
            new[]{"l upperarm","spine1"},new[]{"l forearm","l upperarm"},new[]{"r upperarm","spine1"},new[]{"r forearm","r upperarm"},
            new[]{"l thigh","pelvis"},new[]{"l calf","l thigh"},new[]{"r thigh","pelvis"},new[]{"r calf","r thigh"}
        };
        /// <summary>
        /// Shared by every death, so the four-corpse limit counts across bodies.
        /// </summary>
        static readonly Queue<GameObject> corpses = new Queue<GameObject>();

        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            var limbs = new Dictionary<string, Transform>();
            foreach (var p in parts)
            {
                var t = v.Bone(p[0]);
                // Every bone is checked before anything changes, so a missing bone leaves the
                // visual as it was.
                if (!t) { Plugin.Log.LogWarning("MIGHTGUY_RAGDOLL missing bone " + p[0]); return; }
                limbs[p[0]] = t;
            }
            var pres = v.Presentation;
            // Detach the skeleton so physics takes it over.
            pres.SetParent(null, true);
            if (v.Anim) v.Anim.Stop(); // nothing must keep moving the bones we now drive
            v.Dying = true;
            v.enabled = false;
            if (v.Rig) v.Rig.localPosition = Vector3.zero;

            var bodies = new Dictionary<string, Rigidbody>();
            foreach (var p in parts)
            {
                var t = limbs[p[0]];
                t.gameObject.layer = LayerIndex.debris.intVal;
                var rb = t.gameObject.AddComponent<Rigidbody>();
                // The pelvis and spine weigh 8 and the limbs weigh 3.
                rb.mass = p[0] == "pelvis" || p[0] == "spine1" ? 8 : 3;
                rb.drag = 0.2f; rb.angularDrag = 0.8f;
                // Each part starts with 60% of the death velocity plus 1.5 upward.
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                Transform child = null;
                // The first child with children of its own, or named hand or foot, sets the
                // capsule length; without one, the length is 0.18.
                foreach (Transform c in t) if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; }
                var col = t.gameObject.AddComponent<CapsuleCollider>();
                float len = child ? child.localPosition.magnitude : 0.18f;
                float scale = Mathf.Max(0.01f, t.lossyScale.x);
                // Dividing by the lossy scale keeps the world radius at 0.13, 0.11 or 0.06
                // whatever the bone's scale.
                col.radius = (p[0] == "pelvis" || p[0] == "spine1" ? 0.13f : p[0] == "head" ? 0.11f : 0.060f) / scale;
                // Keep the capsule about its own root, reaching toward the child bone.
                col.height = Mathf.Max(col.radius * 2f, len);
                var dir = child ? child.localPosition.normalized : Vector3.up;
                // Picks the axis of the largest component of the child direction, with 0 for x, 1
                // for y and 2 for z; a direction of (0.2, 0.9, 0.1) gives 1.
                col.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2)
                                : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
                col.center = dir * len * 0.5f;
                bodies[p[0]] = rb;
                if (p[1] != "")
                {
                    var j = t.gameObject.AddComponent<CharacterJoint>();
                    j.connectedBody = bodies[p[1]];
                    j.enableProjection = true;
                    // Twist is limited to 30 degrees each way and swing to 45.
                    j.lowTwistLimit = new SoftJointLimit { limit = -30 };
                    j.highTwistLimit = new SoftJointLimit { limit = 30 };
                    j.swing1Limit = new SoftJointLimit { limit = 45 };
                }
            }
            // Every ragdoll collider ignores every collider on every listed character body,
            // including the dying one.
            foreach (var c in pres.GetComponentsInChildren<Collider>())
                foreach (var body in RoR2.CharacterBody.readOnlyInstancesList)
                    if (body) foreach (var c2 in body.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(c, c2);
            corpses.Enqueue(pres.gameObject);
            // The oldest corpses go first, and a corpse already removed by its timer is skipped.
            while (corpses.Count > 4) { var old = corpses.Dequeue(); if (old) UnityEngine.Object.Destroy(old); }
            UnityEngine.Object.Destroy(pres.gameObject, 14f);
            Plugin.Log.LogInfo("MIGHTGUY_RAGDOLL spawned");
        }
    }
}
