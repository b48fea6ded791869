// Stand-in for the game (EntityStates.FalseSon.ClubSwing3): the charged slam's charge-up. charge
// fills over chargeDuration; on release the authority picks the next state: grounded, a charged
// swing past minChargeToChargeAttack or an overhead swing; in the air, PreClubGroundSlam.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.FalseSon
{
    public class ClubSwing3 : BaseState
    {
        public static int ChargeSwingPlaybackRateHash = 1;
        public static int ChargeSwingIntroPlaybackRateHash = 2;

        public float minChargeToChargeAttack;
        public Animator animator;

        public float chargeDuration { get; set; }
        public float charge { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (animator != null)
            {
                animator.SetFloat(ChargeSwingPlaybackRateHash, 1f);
                animator.SetFloat(ChargeSwingIntroPlaybackRateHash, 1f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            charge = chargeDuration > 0f ? Mathf.Clamp01(fixedAge / chargeDuration) : 1f;
            if (isAuthority) AuthorityFixedUpdate();
        }

        /// <summary>Releasing M1 ends the charge with the next state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AuthorityFixedUpdate()
        {
            if (inputBank != null && !inputBank.skill1.down) outer.SetNextState(GetNextStateAuthority());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityState GetNextStateAuthority()
        {
            if (characterMotor != null && !characterMotor.isGrounded) return new PreClubGroundSlam();
            if (charge > minChargeToChargeAttack) return new ChargedClubSwing { charge = charge };
            return new OverheadClubSwing();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
