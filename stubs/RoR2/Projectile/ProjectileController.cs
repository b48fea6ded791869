// Stand-in for the game (RoR2.Projectile.ProjectileController): a projectile and who fired it. Live
// projectiles are listed in instanceList from Start until OnDestroy.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public int catalogIndex = -1;
        public float procCoefficient = 1f;
        public int combo;
        public bool CanBeParried { get; set; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public static readonly List<ProjectileController> instanceList = new List<ProjectileController>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
            instanceList.Add(this);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            instanceList.Remove(this);
        }

        /// <summary>The projectile's body touched a collider.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
        }

        /// <summary>The projectile hit something (what and where is in impactInfo).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PerformImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
