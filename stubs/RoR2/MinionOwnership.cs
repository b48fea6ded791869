// Stand-in for the game (RoR2.MinionOwnership): the master a minion master belongs to.
using UnityEngine;

namespace RoR2
{
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }

        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;

        /// <summary>The minions of one owner master, found by the owner's network id.</summary>
        public class MinionGroup
        {
            public MinionOwnership[] members { get; private set; }

            public static MinionGroup FindGroup(UnityEngine.Networking.NetworkInstanceId ownerId)
            {
                MinionOwnership[] members = System.Array.FindAll(FindObjectsOfType<MinionOwnership>(), m => m.ownerMaster != null && m.ownerMaster.netId == ownerId);
                return members.Length > 0 ? new MinionGroup { members = members } : null;
            }
        }
    }
}
