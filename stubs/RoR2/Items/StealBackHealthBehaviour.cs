// Stand-in for the game (RoR2.Items.StealBackHealthBehaviour): the Grace item on a body. Damage
// taken or dealt becomes regainable health, and regainable health shows as its buff.
using UnityEngine;

namespace RoR2.Items
{
    public class StealBackHealthBehaviour : MonoBehaviour
    {
        private HealthComponent Health() => GetComponent<HealthComponent>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (Health() != null) Health().regainableHealth += damageReport.damageDealt;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageReport damageReport)
        {
            if (Health() != null) Health().regainableHealth += damageReport.damageDealt;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            if (body != null && Health() != null && Health().regainableHealth > 0f && !body.HasBuff(DLC4Content.Buffs.AcoStealBackHealthBuff))
            {
                body.AddBuff(DLC4Content.Buffs.AcoStealBackHealthBuff);
            }
        }
    }
}
