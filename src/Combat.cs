/*
 * Finds and damages enemies on the server for the moves. The query helpers (Capsule, Around, Box,
 * Cone, Front, AimHit) run Unity physics overlaps or raycasts into shared static buffers and keep
 * only hurtboxes that pass Target. Blast and BlastSpread pass Around's nearest-first list to Deal,
 * which applies a DamageInfo, fires hit events and adds to the Tally counters. Source, Big and the
 * tallies are static and shared by every caller; nothing here resets the tallies. Ground,
 * TryGround, IsHeavy and Mass are terrain and weight helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace MightGuyMod
{
    // Server-side hit detection and damage for the moves.
    public static class Combat
    {
        /// <summary>
        /// Optional sink for debug lines; while it is null, Deal does not build its trace string.
        /// </summary>
        public static Action<string> Trace;
        /// <summary>
        /// Shared by Capsule, Around and Box, and each reads it fully before returning; overlaps
        /// past 512 colliders are dropped.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[512];
        /// <summary>
        /// AimHit considers at most 32 ray hits.
        /// </summary>
        private static readonly RaycastHit[] rayHits = new RaycastHit[32];
        /// <summary>
        /// Most live targets a SpreadDealer damages per FixedUpdate; dead or missing entries do not
        /// count.
        /// </summary>
        public static int PerStep = 6;
        /// <summary>
        /// Passed unchanged to MangaHit.OnHit for every landed hit.
        /// </summary>
        public static bool Big;
        public static float Tally;        // sum of health lost per Deal this swing
        public static float TallyProc;    // sum of proc coefficients per Deal
        /// <summary>
        /// Counts hits that were not rejected.
        /// </summary>
        public static int TallyHits;
        // the move that is dealing damage, for the trace.
        public static string Source = "";

        /// <summary>
        /// True only for a living health component that is not the attacker's own, on another team,
        /// and allowed by the friendly-fire check.
        /// </summary>
        public static bool Target(HurtBox hurt, CharacterBody attacker)
        {
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent || hurt.healthComponent == attacker.healthComponent) { return false; }
            var bodyTeam = hurt.healthComponent.body ? hurt.healthComponent.body.teamComponent : null;
            // The team comes from the body's TeamComponent when there is one, otherwise from the
            // hurtbox; a match on either rejects.
            var hurtTeam = bodyTeam ? bodyTeam.teamIndex : hurt.teamIndex;
            if (hurtTeam == attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex) { return false; }
            // FF off: engine honours it.
            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        /// <summary>
        /// Same test, by body; a victim without a TeamComponent compares as team -1.
        /// </summary>
        public static bool TargetBody(CharacterBody victim, CharacterBody attacker)
        {
            if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive || !attacker.teamComponent) { return false; }
            var team = victim.teamComponent ? (int)victim.teamComponent.teamIndex : -1;
            if (team == (int)attacker.teamComponent.teamIndex) { return false; }
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        public static bool Visible(Vector3 a, Vector3 b)
        {
            // True when no world-layer collider lies between a and b; triggers are ignored and
            // characters never block.
            return !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // exact hit point: closest point on the hurtbox collider.
        public static Vector3 Point(HurtBox h, Vector3 from)
        {
            var col = h ? h.collider : null;
            // Falls back to the hurtbox's position without a collider, and to `from` itself
            // without a hurtbox, giving a distance of zero.
            return col ? col.ClosestPoint(from) : (h ? h.transform.position : from);
        }

        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit, Vector3 force, DamageType type = DamageType.Generic, GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Server only; the return says whether the hit landed.
            if (!NetworkServer.active || !Target(hurt, attacker)) { return false; }
            var info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, damageSource),
                damageColorIndex = color
            };
            var h = hurt.healthComponent;
            // Loss is measured on combinedHealth before and after, so Tally holds what was
            // actually lost; 100 before and 70 after adds 30.
            var before = h.combinedHealth;
            h.TakeDamage(info);
            if (!info.rejected) { Tally += before - h.combinedHealth; TallyHits++; TallyProc += proc; }

            // procs only for hits that landed.
            if (!info.rejected) { GlobalEventManager.instance?.OnHitEnemy(info, h.gameObject); GlobalEventManager.instance?.OnHitAll(info, h.gameObject); try { MangaHit.OnHit(attacker, h, position, Source, Big); } catch (Exception e) { Plugin.Log.LogWarning("MIGHTGUY_MANGA " + e.Message); } }
            // The loss is printed for rejected hits too.
            if (Trace != null) { Trace("DAMAGE source=" + Source + " slot=" + damageSource + " victim=" + (h.body ? h.body.name : h.name) + " team=" + (h.body && h.body.teamComponent ? h.body.teamComponent.teamIndex.ToString() : "?") + " coef=" + coefficient.ToString("0.00") + " loss=" + (before - h.combinedHealth).ToString("0.0") + " rejected=" + info.rejected); }
            return !info.rejected;
        }

        // exclude = bodies already taken this swing.
        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude)
        {
            // Appends at most one hurtbox per health component to `into`, skipping bodies in
            // `exclude` and bodies already listed, and returns how many were added. `exclude` must
            // not be null, and it is not updated here.
            int count = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int added = 0;
            for (int i = 0; i < count; i++)
            {
                // Colliders without a HurtBox give null, which Target rejects.
                var hb = buffer[i].GetComponent<HurtBox>();
                if (!Target(hb, attacker) || exclude.Contains(hb.healthComponent)) { continue; }
                bool dup = false;
                foreach (var e in into) { if (e.healthComponent == hb.healthComponent) { dup = true; break; } }
                if (!dup) { into.Add(hb); added++; }
            }
            return added;
        }

        // one hurtbox per body, nearest first. sight drops what a wall hides.
        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true)
        {
            // Returns one hurtbox per living enemy inside the sphere, sorted by the distance of
            // its closest point to the origin.
            int count = Physics.OverlapSphereNonAlloc(origin, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // group by body; keep each body's nearest hurtbox.
            var nearest = new Dictionary<HealthComponent, HurtBox>();
            for (int i = 0; i < count; i++)
            {
                var hb = buffer[i].GetComponent<HurtBox>();
                if (!Target(hb, attacker)) { continue; }
                // point on that limb is hidden behind a wall.
                Vector3 p = buffer[i].ClosestPoint(origin);
                // Points within 0.5u skip the line-of-sight test.
                if (sight && (p - origin).sqrMagnitude > 0.25f && !Visible(origin, p)) { continue; }
                HurtBox prev;
                // A later hurtbox replaces the stored one only if it is strictly nearer, so on a
                // tie the first found stays.
                if (nearest.TryGetValue(hb.healthComponent, out prev) && (Point(hb, origin) - origin).sqrMagnitude >= (Point(prev, origin) - origin).sqrMagnitude) { continue; }
                nearest[hb.healthComponent] = hb;
            }
            var list = new List<HurtBox>(nearest.Values);
            list.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
            return list;
        }

        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = 0.35f, DamageSource damageSource = DamageSource.NoneSpecified, bool sight = true)
        {
            if (!NetworkServer.active || !attacker) { return 0; }
            // One crit roll for the whole blast: either every victim takes a crit or none does.
            bool crit = attacker.RollCrit();
            int hits = 0;
            foreach (var h in Around(attacker, center, radius, sight))
            {
                // HashSet.Add is false for a body already in the set, so sharing one set across
                // calls hits each body at most once; the body is added even when Deal then
                // rejects.
                if (once != null && !once.Add(h.healthComponent)) { continue; }
                Vector3 p = Point(h, center), o = p - center;
                o.y = 0f;
                // Pushes away from the center horizontally; under 0.1u of horizontal offset the
                // push is straight up.
                o = o.sqrMagnitude < 0.01f ? Vector3.up : o.normalized;
                // Example: a victim due east with upward 0.35 gives (1, 0.35, 0) normalized, about
                // (0.944, 0.330, 0), times force.
                var f = ((o + Vector3.up * upward).normalized) * force;
                if (Deal(attacker, h, p, coefficient, proc, crit, f, type, inflictor, DamageColorIndex.Default, damageSource)) { hits++; }
            }
            return hits;
        }

        // like Blast, but the hits are dealt a few per physics step.
        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, float upward = 0.35f, string source = null, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Targets are found now and damaged later by a SpreadDealer, PerStep per physics step;
            // the return is the number found, not the hits landed.
            if (!NetworkServer.active || !attacker) { return 0; }
            var found = Around(attacker, center, radius);
            if (found.Count == 0) { return 0; }
            var d = new GameObject("MightGuyBlastSpread").AddComponent<SpreadDealer>();
            d.attacker = attacker; d.center = center; d.coef = coefficient; d.proc = proc; d.force = force; d.type = type; d.upward = upward;
            // Crit and Source are captured now, since Combat.Source may change before the later
            // steps.
            d.crit = attacker.RollCrit();
            d.source = source ?? Source; d.damageSource = damageSource;
            d.targets.AddRange(found);
            return found.Count;
        }

        /// <summary>
        /// Destroys its own GameObject once the list is empty or the attacker is gone.
        /// </summary>
        public sealed class SpreadDealer : MonoBehaviour
        {
            public CharacterBody attacker;
            public Vector3 center;
            public float coef, proc, force;
            public float upward;
            public DamageType type;
            public bool crit;
            public string source;
            public DamageSource damageSource;
            public readonly List<HurtBox> targets = new List<HurtBox>();
            private void FixedUpdate()
            {
                int n = 0;
                while (targets.Count > 0 && n < PerStep)
                {
                    var h = targets[0];
                    // Taking from the front keeps Around's nearest-first order.
                    targets.RemoveAt(0);
                    // If the attacker is gone, this drains the whole list in one step without
                    // dealing.
                    if (!h || !h.healthComponent || !h.healthComponent.alive || !attacker) { continue; }
                    n++;
                    Vector3 p = Point(h, center), o = p - center;
                    o.y = 0f;
                    o = o.sqrMagnitude < 0.01f ? Vector3.up : o.normalized;
                    // Sets the shared Source before each Deal so the trace and MangaHit name this
                    // blast's move; it stays set afterwards.
                    Combat.Source = source;
                    Combat.Deal(attacker, h, p, coef, proc, crit, ((o + Vector3.up * upward).normalized) * force, type, null, DamageColorIndex.Default, damageSource);
                }
                if (targets.Count == 0 || !attacker) { Destroy(gameObject); }
            }
        }

        // nearest hit along the ray; skips the owner's own colliders and hurtboxes that are no target.
        public static bool AimHit(UnityEngine.Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true)
        {
            best = default;
            float bestD = float.MaxValue;
            int mask = LayerIndex.world.mask | (entities ? LayerIndex.entityPrecise.mask : 0);
            int count = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = rayHits[i];
                // RaycastNonAlloc results are unordered, so every hit is scanned and only a
                // strictly nearer one replaces the best.
                if (hit.distance >= bestD || !hit.collider) { continue; }
                var hb = hit.collider.GetComponent<HurtBox>();
                // A hurtbox counts only as a valid target, so the ray passes through allies and
                // the owner's hurtboxes; other colliders are skipped when they belong to the
                // owner's hierarchy.
                if (hb) { if (!Target(hb, owner)) { continue; } }
                else if (owner && hit.collider.transform.IsChildOf(owner.gameObject.transform)) { continue; }
                best = hit;
                bestD = hit.distance;
            }
            // True when anything was kept; best then holds the nearest hit.
            return bestD < float.MaxValue;
        }

        public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into)
        {
            // Refills `into` with one hurtbox per body; a bullseye hurtbox replaces an earlier
            // pick, otherwise the first one found stays.
            into.Clear();
            int count = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var hb = buffer[i].GetComponent<HurtBox>();
                if (!Target(hb, attacker)) { continue; }
                // Bullseye stays primary.
                if (!into.ContainsKey(hb.healthComponent) || hb.isBullseye) { into[hb.healthComponent] = hb; }
            }
            return into.Count;
        }

        public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight = false)
        {
            var list = new List<HurtBox>();
            dir = dir.normalized;
            // Example: halfAngle 45 gives cos ≈ 0.707, so a target is kept when the dot of its
            // unit direction with dir is at least that.
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // anything within 2.5u counts, cone or no cone.
            foreach (var h in Around(attacker, origin, range, sight))
            {
                Vector3 p = Point(h, origin), to = p - origin;
                float d = to.magnitude;
                // Max(0.01) guards the division; any d below 2.5 already passed.
                if (d < 2.5f || Vector3.Dot(to / Mathf.Max(0.01f, d), dir) >= cos) { list.Add(h); }
            }
            return list;
        }

        public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp)
        {
            var list = new List<HurtBox>();
            // A vertical fwd flattens to zero, so the dot is 0 and beyond 2u only targets of a
            // half-angle of 90 or more pass.
            fwd.y = 0f;
            fwd = fwd.normalized;
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // The sphere is centered between minUp and maxUp with radius √(range² + (height/2)²),
            // covering the slab; range 4, minUp -1 and maxUp 3 give a center 1u up and radius √20
            // ≈ 4.47. No sight test is made.
            foreach (var h in Around(attacker, origin + Vector3.up * ((minUp + maxUp) * 0.5f), Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * 0.25f), false))
            {
                Vector3 p = Point(h, origin), to = p - origin;
                // Height is the offset of the closest point from the origin, not from the sphere
                // center.
                if (to.y < minUp || to.y > maxUp) { continue; }
                to.y = 0f;
                float d = to.magnitude;
                if (d > range) { continue; }
                // within 2u it lands, cone or no cone.
                if (d >= 2f && Vector3.Dot(to / Mathf.Max(0.01f, d), fwd) < cos) { continue; }
                list.Add(h);
            }
            return list;
        }

        public static Vector3 Ground(Vector3 p, float down = 60f)
        {
            // Casts from 3u above p, so it reaches down-3 below p; p is returned unchanged when
            // nothing is hit.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var g, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? g.point : p;
        }

        // false when there is no ground below.
        public static bool TryGround(Vector3 p, float down, out Vector3 g)
        {
            // Casts from 1.5u above p.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { g = h.point; return true; }
            g = p; return false;
        }

        public static bool IsHeavy(CharacterBody b)
        {
            // False for null; otherwise any of champion, boss, a hull other than Human, or a motor
            // or rigidbody mass of 300 or more.
            return b && (b.isChampion || b.isBoss || b.hullClassification != HullClassification.Human
                || (b.characterMotor && b.characterMotor.mass >= 300f)
                || (b.rigidbody && b.rigidbody.mass >= 300f));
        }

        public static float Mass(CharacterBody b)
        {
            // Prefers the motor's mass, then the rigidbody's, else 100; b must not be null.
            return !b.characterMotor ? (!b.rigidbody ? 100f : b.rigidbody.mass) : b.characterMotor.mass;
        }
    }
}
