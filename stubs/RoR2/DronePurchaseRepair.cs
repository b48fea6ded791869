// Stand-in for the game (RoR2.DronePurchaseRepair): the paid repair of a broken drone. PurchaseRepair
// repairs it: its master's DroneRepairMaster no longer waits (HaveRepairBody false).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DronePurchaseRepair : MonoBehaviour
    {
        public CharacterBody characterBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PurchaseRepair()
        {
            CharacterMaster master = characterBody != null ? characterBody.master : null;
            DroneRepairMaster repair = master != null ? master.GetComponent<DroneRepairMaster>() : null;
            if (repair != null) repair.HaveRepairBody = false;
        }
    }
}
