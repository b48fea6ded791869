// Stand-in for the game (RoR2.CharacterMotor). UpdateVelocity is the controller's step: it hands the
// motor the velocity to move with.
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : BaseCharacterController
    {
        public Vector3 velocity;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool isGrounded { get; set; } = true;
        public Vector3 rootMotion;
        public float mass = 1f;
        public float gravityScale = 1f;
        public CharacterBody body;
        public bool disableAirControlUntilCollision;
        public Vector3 previousPosition;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            currentVelocity = velocity;
        }

        /// <summary>Pushes the body (velocity changes by force / mass); the push may lock air control until a collision.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyForceImpulse(ref PhysForceInfo forceInfo)
        {
            velocity += forceInfo.force / mass;
            if (forceInfo.disableAirControlUntilCollision) disableAirControlUntilCollision = true;
        }

        /// <summary>Pushes the body: velocity changes by force / mass.</summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            velocity += force / mass;
        }
    }
}
