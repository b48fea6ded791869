// Stand-in for the game (RoR2.Orbs.OrbManager): holds the orbs in flight.
using System.Collections.Generic;

namespace RoR2.Orbs
{
    public class OrbManager
    {
        public static OrbManager instance { get; } = new OrbManager();

        /// <summary>The orbs added so far, oldest first.</summary>
        public readonly List<Orb> orbs = new List<Orb>();

        public void AddOrb(Orb orb)
        {
            orbs.Add(orb);
        }
    }
}
