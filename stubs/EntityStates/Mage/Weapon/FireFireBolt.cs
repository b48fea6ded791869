// Stand-in for the game (EntityStates.Mage.Weapon.FireFireBolt): a primary bolt shot and its
// projectile prefab.
using UnityEngine;

namespace EntityStates.Mage.Weapon
{
    public class FireFireBolt : BaseState
    {
        public static GameObject projectilePrefab;
    }
}
