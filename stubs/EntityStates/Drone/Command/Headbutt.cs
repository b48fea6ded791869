// Stand-in for the game (EntityStates.Drone.Command.Headbutt): the drone's headbutt. Fire sets off
// a BlastAttack of damageCoefficient (4.5, the code's "原版 4.5") × damage around the drone, which
// ignites on a crit (the code's "原版暴击点燃"); it is the alternate M2, so its source is Secondary.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Drone.Command
{
    public class Headbutt : BaseState
    {
        public float damageCoefficient = 4.5f;
        public float radius;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            bool crit = characterBody != null && characterBody.RollCrit();
            TeamComponent team = characterBody != null ? characterBody.teamComponent : null;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = team != null ? team.teamIndex : TeamIndex.None,
                position = transform.position,
                radius = radius,
                baseDamage = damageStat * damageCoefficient,
                crit = crit,
                damageType = new DamageTypeCombo(crit ? DamageType.IgniteOnHit : DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
            }.Fire();
        }
    }
}
