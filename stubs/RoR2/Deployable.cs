// Stand-in for the game (RoR2.Deployable): something a master has placed (a turret, a mine).
using UnityEngine;

namespace RoR2
{
    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        public UnityEngine.Events.UnityEvent onUndeploy;
    }
}
