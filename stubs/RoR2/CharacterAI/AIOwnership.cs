// Stand-in for the game (RoR2.CharacterAI.AIOwnership): the master an AI minion belongs to.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AIOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }
}
