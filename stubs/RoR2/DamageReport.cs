// Stand-in for the game (RoR2.DamageReport): what a hit did, who dealt it and who took it.
using UnityEngine;

namespace RoR2
{
    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterBody attackerBody;
    }
}
