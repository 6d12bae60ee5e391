// Stand-in for KinematicCharacterController: KinematicCharacterController. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>
    /// The controller a motor moves for: it gives the velocity before each move and learns the
    /// result after it.
    /// </summary>
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor { get; private set; }

        /// <summary>The link between the two, made once here: the motor of this object moves for this controller.</summary>
        protected virtual void Awake()
        {
            Motor = GetComponent<KinematicCharacterMotor>();
            if (Motor) Motor.controller = this;
        }

        /// <summary>The velocity for this fixed step's move.</summary>
        internal virtual Vector3 BeforeMove(float deltaTime) => Vector3.zero;

        /// <summary>After the move: the velocity left once collisions took their part.</summary>
        internal virtual void AfterMove(Vector3 velocity, bool wasStableOnGround) { }
    }

    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Collider GroundCollider;
    }

    /// <summary>
    /// Moves the body's capsule each fixed step (after the states) by its controller's velocity:
    /// sub-stepped moves pushed out of the colliders in CollidableLayers, sliding along them,
    /// then a probe under the capsule for ground (a surface whose normal has y above 0.7).
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>Gap kept to surfaces after a push-out.</summary>
        internal const float Skin = 0.01f;
        /// <summary>How far under the feet ground is still found: while grounded, and while not.</summary>
        internal const float SnapGrounded = 0.2f, SnapAirborne = 0.05f;

        public CapsuleCollider Capsule;
        /// <summary>The layers the capsule collides with (the stock body prefab sets them).</summary>
        public LayerMask CollidableLayers;
        public CharacterGroundingReport GroundingStatus;

        internal BaseCharacterController controller;
        private float ungroundUntil = float.NegativeInfinity;

        /// <summary>Where the body is: its transform's position.</summary>
        public Vector3 TransientPosition { get => transform.position; private set => transform.position = value; }

        private void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
        }

        /// <summary>Leaves the ground now and finds none for the given time.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            ungroundUntil = Mathf.Max(ungroundUntil, Time.fixedTime + time);
            GroundingStatus = default;
        }

        /// <summary>Teleports the body.</summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            TransientPosition = position;
        }

        private void FixedUpdate()
        {
            if (!controller || !Capsule) return;
            float dt = Time.fixedDeltaTime;
            bool wasStable = GroundingStatus.IsStableOnGround;
            Vector3 v = controller.BeforeMove(dt);
            if (!Capsule.WorldShape(out var shape)) return;

            // Everything the capsule bumps into this step.
            var world = new List<(Collider collider, PhysicsGeometry.Shape shape)>();
            int mask = CollidableLayers;
            foreach (var (c, s) in Physics.World(mask, QueryTriggerInteraction.Ignore))
            {
                if (c == Capsule || c.transform.IsChildOf(transform) || Physics.GetIgnoreCollision(Capsule, c)) continue;
                world.Add((c, s));
            }
            var shapes = new List<PhysicsGeometry.Shape>(world.Count);
            foreach (var w in world) shapes.Add(w.shape);

            var pos = PhysicsGeometry.V.Of(transform.position);
            var vel = PhysicsGeometry.V.Of(v);
            bool mayGround = Time.fixedTime >= ungroundUntil;
            int ground = MotorMove.Step(shape, ref pos, ref vel, shapes, dt, mayGround,
                wasStable ? SnapGrounded : SnapAirborne, out bool found, out bool stable);

            transform.position = pos.U;
            GroundingStatus = new CharacterGroundingReport
            {
                FoundAnyGround = found,
                IsStableOnGround = stable,
                GroundCollider = ground >= 0 ? world[ground].collider : null,
            };
            controller.AfterMove(vel.U, wasStable);
        }
    }

    /// <summary>The motor's move on plain shapes: sub-steps, push-out and slide, then the ground probe.</summary>
    internal static class MotorMove
    {
        private const double StableNormalY = 0.7;

        /// <summary>
        /// Moves the capsule (its shape given at pos) by vel * dt among the obstacles. Returns the
        /// index of the stable ground (-1 when none); vel loses what went into surfaces.
        /// </summary>
        public static int Step(PhysicsGeometry.Shape capsule, ref PhysicsGeometry.V pos, ref PhysicsGeometry.V vel, List<PhysicsGeometry.Shape> obstacles,
            double dt, bool mayGround, double snap, out bool found, out bool stable)
        {
            var start = pos;
            double skin = KinematicCharacterMotor.Skin;
            // Ground is left when the body rises.
            if (vel.y > 0) mayGround = false;

            PhysicsGeometry.V move = vel * dt;
            double stepLength = Math.Max(0.05, capsule.r * 0.5);
            int n = (int)Math.Min(64, Math.Max(1, Math.Ceiling(move.Len / stepLength)));
            PhysicsGeometry.V step = move * (1.0 / n);
            for (int i = 0; i < n; i++)
            {
                pos = pos + step;
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    for (int k = 0; k < obstacles.Count; k++)
                    {
                        var here = capsule.Moved(pos - start);
                        if (!PhysicsGeometry.Penetration(here, obstacles[k], out var dir, out double depth)) continue;
                        pushed = true;
                        pos = pos + dir * (depth + skin * 0.5);
                        double into = PhysicsGeometry.Dot(vel, dir);
                        if (into < 0) vel = vel - dir * into;
                        double s = PhysicsGeometry.Dot(step, dir);
                        if (s < 0) step = step - dir * s;
                    }
                    if (!pushed) break;
                }
            }

            found = stable = false;
            int ground = -1;
            if (!mayGround) return ground;

            // The probe: the lower end sphere of the capsule swept down.
            var now = capsule.Moved(pos - start);
            PhysicsGeometry.V foot = now.a.y < now.b.y ? now.a : now.b;
            var down = new PhysicsGeometry.V(0, -1, 0);
            double best = double.MaxValue;
            for (int k = 0; k < obstacles.Count; k++)
            {
                int hit = PhysicsGeometry.Cast(obstacles[k], foot, down, now.r, snap + skin, out double t, out var normal);
                if (hit == 0) continue;
                if (hit < 0)
                {
                    t = 0;
                    normal = (foot - PhysicsGeometry.ClosestPoint(obstacles[k], foot)).Unit;
                    if (normal.Sq == 0) normal = new PhysicsGeometry.V(0, 1, 0);
                }
                found = true;
                if (normal.y > StableNormalY && t < best) { best = t; ground = k; }
            }
            if (ground < 0) return ground;
            stable = true;
            pos.y -= Math.Max(0, best - skin);
            if (vel.y < 0) vel.y = 0;
            return ground;
        }
    }
}
