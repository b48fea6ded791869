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
        public float damageDealt;
        public float combinedHealthBeforeDamage;

        public DamageReport()
        {
        }

        /// <summary>
        /// Derives only the two bodies; the game's constructor also sets both sides' masters, teams
        /// and body indices.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim != null ? victim.body : null;
            attackerBody = damageInfo != null && damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
        }
    }
}
