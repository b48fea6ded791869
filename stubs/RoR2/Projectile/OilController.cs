// Stand-in for the game (RoR2.Projectile.OilController): the chef's oil pool; its burning zone
// (projectileDotZone) and its lifetime.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class OilController : MonoBehaviour
    {
        public ProjectileDotZone projectileDotZone;
        public float lifetime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
        }
    }
}
