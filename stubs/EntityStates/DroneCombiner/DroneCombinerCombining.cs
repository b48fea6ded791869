// Stand-in for the game (EntityStates.DroneCombiner.DroneCombinerCombining): the drone combiner at
// work. TryDestroyDrone kills the drone whose object has that network id (its master and body).
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates.DroneCombiner
{
    public class DroneCombinerCombining : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDestroyDrone(NetworkInstanceId droneId)
        {
            foreach (NetworkIdentity identity in Object.FindObjectsOfType<NetworkIdentity>())
            {
                if (identity.netId != droneId) continue;
                CharacterBody body = identity.GetComponent<CharacterBody>();
                if (body != null && body.master != null) body.master.TrueKill();
                else Object.Destroy(identity.gameObject);
                return true;
            }
            return false;
        }
    }
}
