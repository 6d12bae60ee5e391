// Stand-in for the game's RoR2 and EntityStates: Motor. Plain own code written from the plug-in's calls.
using System;
using UnityEngine;
using KinematicCharacterController;

namespace RoR2
{
    /// <summary>
    /// The body's walking: each fixed step (run by its KinematicCharacterMotor, after the states)
    /// the horizontal velocity accelerates toward moveDirection * walkSpeed at the body's
    /// acceleration (scaled by airControl in the air), gravity pulls while not grounded, and the
    /// motor moves the capsule by it.
    /// The body's transform is the capsule's centre.
    /// </summary>
    public class CharacterMotor : BaseCharacterController
    {
        /// <summary>Horizontal acceleration on the ground (units/s²) of a motor without a body.</summary>
        private const float DefaultAcceleration = 80f;

        public float airControl = 0.25f;
        public int jumpCount;
        public float mass = 100f;
        public Vector3 moveDirection;
        public Vector3 velocity;

        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        /// <summary>Raised on landing with the velocity the body came down with.</summary>
        public event Action<HitGroundInfo> onHitGround;

        public bool hasEffectiveAuthority { get; set; } = true;

        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;

        /// <summary>The body's move speed.</summary>
        public float walkSpeed
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body ? body.moveSpeed : 0f;
            }
        }

        internal override Vector3 BeforeMove(float deltaTime)
        {
            bool grounded = isGrounded;
            Vector3 target = moveDirection * walkSpeed;
            target.y = velocity.y;
            var body = GetComponent<CharacterBody>();
            float acceleration = body ? body.acceleration : DefaultAcceleration;
            float step = acceleration * (grounded ? 1f : airControl) * deltaTime;
            Vector3 toward = target - velocity;
            float gap = toward.magnitude;
            velocity = gap <= step || gap == 0f ? target : velocity + toward * (step / gap);
            if (!grounded) velocity += Physics.gravity * deltaTime;
            return velocity;
        }

        internal override void AfterMove(Vector3 moved, bool wasStableOnGround)
        {
            Vector3 impact = velocity;
            velocity = moved;
            if (!wasStableOnGround && isGrounded)
            {
                jumpCount = 0;
                onHitGround?.Invoke(new HitGroundInfo { velocity = impact, position = transform.position });
            }
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex debris = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex playerBody = new LayerIndex { intVal = 16 };
        public static readonly LayerIndex enemyBody = new LayerIndex { intVal = 17 };

        public int intVal;
        public LayerMask mask => 1 << intVal;
    }
}
