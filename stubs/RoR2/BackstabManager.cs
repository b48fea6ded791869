// Stand-in for the game (RoR2.BackstabManager): whether a hit comes from behind its victim, that
// is, travels the way the victim faces.
using UnityEngine;

namespace RoR2
{
    public static class BackstabManager
    {
        public static bool IsBackstab(Vector3 attackerCorePositionToHitPosition, CharacterBody victimBody)
        {
            return victimBody != null && Vector3.Dot(attackerCorePositionToHitPosition, victimBody.transform.forward) > 0f;
        }
    }
}
