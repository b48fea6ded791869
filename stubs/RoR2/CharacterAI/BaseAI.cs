// Stand-in for the game (RoR2.CharacterAI.BaseAI): an AI master's settings and its current enemy.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;

            /// <summary>The point to aim at: the target's position, while there is a target.</summary>
            public bool GetBullseyePosition(out Vector3 position)
            {
                position = gameObject != null ? gameObject.transform.position : Vector3.zero;
                return gameObject != null;
            }
        }

        public bool fullVision;
        public bool xrayVision;
        public bool retaliateUntargetable;
        public bool neverRetaliateFriendlies;
        public bool ignoreFliers;
        public bool isHealer;
        public bool prioritizePlayers;
        public bool copyLeaderTarget;
        public float enemyAttentionDuration;
        public float leaderTargetCooldown;
        public int desiredSpawnNodeGraphType;
        public float aimVectorDampTime;
        public float aimVectorMaxSpeed;
        public float aimVectorDampTimeOverride;
        public float aimVectorMaxSpeedOverride;
        public bool shouldMissFirstOffScreenShot;
        public bool forceUpdateEveryFrame;

        public Target currentEnemy;
        public CharacterBody body;

        /// <summary>
        /// The body is empty here, unlike the game, whose BaseAI FixedUpdate updates its targets
        /// and picks skill drivers each tick.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void FixedUpdate()
        {
        }
    }
}
