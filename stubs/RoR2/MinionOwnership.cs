// Stand-in for the game (RoR2.MinionOwnership): the master a minion master belongs to.
using UnityEngine;

namespace RoR2
{
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }

        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }
}
