// Stand-in for the game (EntityStates.Bandit2.StealthMode): the Smoke Bomb cloak. On the server,
// entering puts the Cloak and CloakSpeed buffs on the body and leaving takes them off; a skill used
// while cloaked breaks the cloak (the state ends).
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine.Networking;

namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState
    {
        public static float blastAttackDamageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && characterBody != null)
            {
                characterBody.AddBuff(RoR2Content.Buffs.Cloak);
                characterBody.AddBuff(RoR2Content.Buffs.CloakSpeed);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            if (NetworkServer.active && characterBody != null)
            {
                characterBody.RemoveBuff(RoR2Content.Buffs.Cloak);
                characterBody.RemoveBuff(RoR2Content.Buffs.CloakSpeed);
            }
            base.OnExit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkillActivatedAuthority(GenericSkill skill)
        {
            outer.SetNextState(new EntityState());
        }
    }
}
