// Stand-in for the game (RoR2.Projectile.ProjectileGhostController): a projectile's visible model.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileGhostController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }
    }
}
