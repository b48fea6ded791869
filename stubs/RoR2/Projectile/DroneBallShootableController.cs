// Stand-in for the game (RoR2.Projectile.DroneBallShootableController): the Amp Core ball, which
// stores the damage it takes (up to maxDamageStored) for its explosion's ProjectileDamage.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class DroneBallShootableController : MonoBehaviour
    {
        public float damageStored;
        public float maxDamageStored;
        public ProjectileDamage damage;

        private void Awake()
        {
            damage = GetComponent<ProjectileDamage>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            damageStored = Mathf.Min(maxDamageStored, damageStored + damageReport.damageInfo.damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDamageStored(float newDamageStored)
        {
            damageStored = newDamageStored;
        }
    }
}
