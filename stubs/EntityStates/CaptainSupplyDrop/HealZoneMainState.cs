// Stand-in for the game (EntityStates.CaptainSupplyDrop.HealZoneMainState): the healing beacon's
// main state; healZoneInstance is its healing zone object.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.CaptainSupplyDrop
{
    public class HealZoneMainState : BaseCaptainSupplyDropState
    {
        public GameObject healZoneInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
