// Stand-in for the game (RoR2.EnforcerSurvivorController): the Enforcer's shields. A hit on a raised
// shield's hurtbox is blocked (rejected): the kinetic shield's when it is on, the default shield's
// through OnIncomingDamageServerDefault.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class EnforcerSurvivorController : MonoBehaviour
    {
        public CharacterBody characterBody;
        public HurtBox defaultShieldHurtBox;
        public HurtBox kineticChargeShieldHurtBox;
        public float kineticChargeBlockDotProductThreshold;
        public bool disregardYAngleWhenBlocking;

        public bool IsDefaultShieldEnabled { get; set; }

        public bool isKineticChargeShieldEnabled { get; private set; }

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetKineticChargeShieldEnabled(bool isEnabled)
        {
            isKineticChargeShieldEnabled = isEnabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
            HurtBox hit = damageInfo.inflictedHurtbox;
            if (hit == null) return;
            if (isKineticChargeShieldEnabled && hit == kineticChargeShieldHurtBox) damageInfo.rejected = true;
            else if (IsDefaultShieldEnabled && hit == defaultShieldHurtBox) OnIncomingDamageServerDefault(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIncomingDamageServerDefault(DamageInfo damageInfo)
        {
            damageInfo.rejected = true;
        }
    }
}
