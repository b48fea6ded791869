// Stand-in for the game (EntityStates.CaptainSupplyDrop.EquipmentRestockMainState): the supply
// beacon's main state, interacted with by players.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.CaptainSupplyDrop
{
    public class EquipmentRestockMainState : BaseCaptainSupplyDropState
    {
        public float activationCost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(GameObject activator)
        {
            return Interactability.ConditionsNotMet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(GameObject activator)
        {
        }
    }
}
