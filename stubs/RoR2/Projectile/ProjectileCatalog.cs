// Stand-in for the game (RoR2.Projectile.ProjectileCatalog): every projectile prefab, by index.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> _prefabs = new List<GameObject>();

        /// <summary>The registered prefabs, by index (kept in step with Register).</summary>
        public static GameObject[] projectilePrefabs = new GameObject[0];

        /// <summary>The same list under the other name code reads it by.</summary>
        private static GameObject[] allProjectilePrefabs = new GameObject[0];

        public static int FindProjectileIndex(string projectileName) => _prefabs.FindIndex(p => p.name == projectileName);

        public static GameObject GetProjectilePrefab(int projectileIndex) => projectileIndex >= 0 && projectileIndex < _prefabs.Count ? _prefabs[projectileIndex] : null;

        /// <summary>What content loading does: gives the prefab the next index (its ProjectileController's catalogIndex).</summary>
        public static int Register(GameObject prefab)
        {
            int index = _prefabs.IndexOf(prefab);
            if (index < 0)
            {
                index = _prefabs.Count;
                _prefabs.Add(prefab);
                projectilePrefabs = _prefabs.ToArray();
                allProjectilePrefabs = projectilePrefabs;
            }
            ProjectileController controller = prefab.GetComponent<ProjectileController>();
            if (controller != null) controller.catalogIndex = index;
            return index;
        }
    }
}
