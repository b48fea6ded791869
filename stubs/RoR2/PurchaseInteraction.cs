// Stand-in for the game (RoR2.PurchaseInteraction): an interactable bought for cost (its effects on
// purchase: none in the stand-in).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public int cost;
        public bool available = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
        }
    }
}
