// Stand-in for the game (RoR2.BodyCatalog).
using UnityEngine;

namespace RoR2
{
    public class BodyCatalog
    {
        private static readonly System.Collections.Generic.List<GameObject> _bodyPrefabs = new System.Collections.Generic.List<GameObject>();

        /// <summary>Whether content loading has put the bodies in (set by Register).</summary>
        public static ResourceAvailability availability;

        public static System.Collections.Generic.IEnumerable<GameObject> allBodyPrefabs => _bodyPrefabs;

        /// <summary>The body prefab with that name, or null.</summary>
        public static GameObject FindBodyPrefab(string bodyName) => _bodyPrefabs.Find(p => p.name == bodyName);

        /// <summary>The index of the body prefab with that name, or None.</summary>
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)_bodyPrefabs.FindIndex(p => p.name == bodyName);

        /// <summary>What content loading does: puts a body prefab into the catalog; returns its index.</summary>
        public static BodyIndex Register(GameObject bodyPrefab)
        {
            if (!_bodyPrefabs.Contains(bodyPrefab)) _bodyPrefabs.Add(bodyPrefab);
            availability.available = true;
            return (BodyIndex)_bodyPrefabs.IndexOf(bodyPrefab);
        }
    }
}
