// Stand-in for the game (RoR2.BuffCatalog): every buff, by index and by name.
using System.Collections.Generic;

namespace RoR2
{
    public static class BuffCatalog
    {
        private static readonly List<BuffDef> _buffDefs = new List<BuffDef>();

        public static int buffCount => _buffDefs.Count;

        /// <summary>Every registered def, by index (a field, kept in step with Register).</summary>
        public static BuffDef[] buffDefs = new BuffDef[0];

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < _buffDefs.Count ? _buffDefs[(int)buffIndex] : null;

        public static BuffIndex FindBuffIndex(string buffName)
        {
            foreach (BuffDef def in _buffDefs)
            {
                if (def.name == buffName) return def.buffIndex;
            }
            return BuffIndex.None;
        }

        /// <summary>What content loading does: gives the def the next index. A def that has one keeps it.</summary>
        public static BuffDef Register(BuffDef def)
        {
            if (def.buffIndex != BuffIndex.None && _buffDefs.Contains(def)) return def;
            def.buffIndex = (BuffIndex)_buffDefs.Count;
            _buffDefs.Add(def);
            buffDefs = _buffDefs.ToArray();
            return def;
        }
    }
}
