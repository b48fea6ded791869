// Stand-in for the game (RoR2.MasterCatalog): every master prefab, by index and by name.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class MasterCatalog
    {
        public struct MasterIndex
        {
            private readonly int _value;

            public MasterIndex(int value)
            {
                _value = value;
            }

            public static readonly MasterIndex none = new MasterIndex(-1);

            public static bool operator ==(MasterIndex a, MasterIndex b) => a._value == b._value;

            public static bool operator !=(MasterIndex a, MasterIndex b) => a._value != b._value;

            public override bool Equals(object obj) => obj is MasterIndex other && other._value == _value;

            public override int GetHashCode() => _value;

            public override string ToString() => _value.ToString();

            public static explicit operator int(MasterIndex masterIndex) => masterIndex._value;
        }

        private static readonly List<GameObject> _masterPrefabs = new List<GameObject>();

        public static MasterIndex FindMasterIndex(string masterName) => new MasterIndex(_masterPrefabs.FindIndex(p => p.name == masterName));

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            int i = (int)masterIndex;
            return i >= 0 && i < _masterPrefabs.Count ? _masterPrefabs[i] : null;
        }

        /// <summary>What content loading does: puts a master prefab into the catalog and gives its CharacterMaster the index.</summary>
        public static MasterIndex Register(GameObject masterPrefab)
        {
            if (!_masterPrefabs.Contains(masterPrefab)) _masterPrefabs.Add(masterPrefab);
            MasterIndex index = new MasterIndex(_masterPrefabs.IndexOf(masterPrefab));
            CharacterMaster master = masterPrefab.GetComponent<CharacterMaster>();
            if (master != null) master.masterIndex = index;
            return index;
        }
    }
}
