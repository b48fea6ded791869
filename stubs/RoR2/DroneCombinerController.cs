// Stand-in for the game (RoR2.DroneCombinerController): the drone combiner's pairing rules. A drone's
// tier is 1 + its DroneUpgradeHidden items (the code's "等级 = 1 + 升级物品数"); bodies in doNotDestroy
// are kept when a pair is combined.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class DroneCombinerController : MonoBehaviour
    {
        public static HashSet<BodyIndex> doNotDestroy = new HashSet<BodyIndex>();

        /// <summary>The body a drone pairs with: its own.</summary>
        public bool TryGetCompatibleBody(BodyIndex bodyIndex, out BodyIndex compatibleBodyIndex)
        {
            compatibleBodyIndex = bodyIndex;
            return true;
        }

        public int GetDroneUpgradeTier(CharacterBody body)
        {
            Inventory inventory = body != null ? body.inventory : null;
            return 1 + (inventory != null ? inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden) : 0);
        }

        /// <summary>The first two drones of the owner's master with the same body and tier.</summary>
        public bool TryGetCombinableDrones(CharacterBody ownerBody, out CharacterBody[] drones)
        {
            drones = null;
            List<CharacterBody> owned = new List<CharacterBody>();
            foreach (MinionOwnership minion in FindObjectsOfType<MinionOwnership>())
            {
                CharacterMaster master = minion.GetComponent<CharacterMaster>();
                CharacterBody body = master != null ? master.GetBody() : null;
                if (body != null && ownerBody != null && minion.ownerMaster == ownerBody.master) owned.Add(body);
            }
            for (int i = 0; i < owned.Count; i++)
            {
                for (int j = i + 1; j < owned.Count; j++)
                {
                    if (owned[i].bodyIndex != owned[j].bodyIndex || GetDroneUpgradeTier(owned[i]) != GetDroneUpgradeTier(owned[j])) continue;
                    drones = new[] { owned[i], owned[j] };
                    return true;
                }
            }
            return false;
        }
    }
}
