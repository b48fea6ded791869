// Stand-in for the game (RoR2.DroneCatalog): every drone definition, found by index or by body.
using System.Collections.Generic;

namespace RoR2
{
    public static class DroneCatalog
    {
        private static readonly List<DroneDef> _droneDefs = new List<DroneDef>();

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            DroneDef def = _droneDefs.Find(d => d.bodyIndex == bodyIndex);
            return def != null ? def.droneIndex : DroneIndex.None;
        }

        public static DroneDef GetDroneDef(DroneIndex droneIndex)
        {
            int i = (int)droneIndex;
            return i >= 0 && i < _droneDefs.Count ? _droneDefs[i] : null;
        }

        /// <summary>What content loading does: puts a def into the catalog.</summary>
        public static DroneDef Register(DroneDef def)
        {
            def.droneIndex = (DroneIndex)_droneDefs.Count;
            _droneDefs.Add(def);
            return def;
        }
    }
}
