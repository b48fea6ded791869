// Stand-in for the game (RoR2.GravitatePickup): a pickup that flies to a body that enters its trigger (SphereCollider.radius).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class GravitatePickup : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
        }
    }
}
