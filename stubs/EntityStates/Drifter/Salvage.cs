// Stand-in for the game (EntityStates.Drifter.Salvage): the special; on the server it drops itemsToDrop temporary items.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Drifter
{
    public class Salvage : BaseState
    {
        public int itemsToDrop;

        /// <summary>The pickup each drop carries.</summary>
        public PickupIndex dropPickupIndex = PickupIndex.none;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropTempItemServer()
        {
            Vector3 position = transform != null ? transform.position : Vector3.zero;
            for (int i = 0; i < itemsToDrop; i++)
            {
                PickupDropletController.CreatePickupDroplet(new UniquePickup(dropPickupIndex), position, Vector3.up, false, false);
            }
        }
    }
}
