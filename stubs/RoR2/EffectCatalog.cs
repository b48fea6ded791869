// Stand-in for the game (RoR2.EffectCatalog): every effect prefab, by index.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class EffectCatalog
    {
        private static readonly List<GameObject> _prefabs = new List<GameObject>();

        /// <summary>The prefab's index, registering it on first use.</summary>
        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (effectPrefab == null) return EffectIndex.Invalid;
            int i = _prefabs.IndexOf(effectPrefab);
            if (i < 0)
            {
                _prefabs.Add(effectPrefab);
                i = _prefabs.Count - 1;
            }
            return (EffectIndex)i;
        }

        private static readonly Dictionary<EffectIndex, EffectDef> _defs = new Dictionary<EffectIndex, EffectDef>();

        /// <summary>The entry of an index in the catalog (made on first ask), else null.</summary>
        public static EffectDef GetEffectDef(EffectIndex effectIndex)
        {
            if ((int)effectIndex < 0 || (int)effectIndex >= _prefabs.Count) return null;
            if (!_defs.TryGetValue(effectIndex, out EffectDef def)) _defs[effectIndex] = def = new EffectDef();
            return def;
        }
    }
}
