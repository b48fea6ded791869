// Stand-in for the game (EntityStates.DroneTech.Weapon.ShieldFormation): the Firewall shield held up
// by a drone. FixedUpdate charges it over chargeDuration; on the owning side AuthorityFixedUpdate
// fires it (GenerateFireShieldState) once shieldDuration has passed. SetCharge colours the shield.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.DroneTech.Weapon
{
    public class ShieldFormation : BaseState
    {
        public static Color color25 = Color.white;
        public static Color color50 = Color.yellow;
        public static Color color75 = new Color(1f, 0.5f, 0f);
        public static Color color100 = Color.red;

        public float chargeDuration;
        public float shieldDuration;
        public float shieldEmptyDuration;
        public DroneInfo shieldDrone;
        public DroneTechShieldController controller;
        public GameObject shieldObjectInstance;
        public float charge;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            SetCharge(chargeDuration > 0f ? Mathf.Clamp01(fixedAge / chargeDuration) : 1f);
            if (isAuthority) AuthorityFixedUpdate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AuthorityFixedUpdate()
        {
            if (fixedAge >= shieldDuration) outer.SetNextState(GenerateFireShieldState());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCharge(float newCharge)
        {
            charge = newCharge;
            if (controller != null) controller.SetShieldColor(GetShieldColor(controller, newCharge));
        }

        /// <summary>The colour for a charge: color25 up to 0.25, color50 up to 0.5, color75 up to 0.75, else color100.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Color GetShieldColor(DroneTechShieldController shieldController, float shieldCharge)
        {
            if (shieldCharge <= 0.25f) return color25;
            if (shieldCharge <= 0.5f) return color50;
            if (shieldCharge <= 0.75f) return color75;
            return color100;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FireShield GenerateFireShieldState()
        {
            return new FireShield { charge = charge };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
