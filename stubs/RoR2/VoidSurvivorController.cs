// Stand-in for the game (RoR2.VoidSurvivorController): a body's corruption meter. Its floor is
// minimumCorruptionPerVoidItem × voidItemCount; AddCorruption never goes below it; a heal taken
// lowers corruption by the amount healed.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class VoidSurvivorController : MonoBehaviour
    {
        public float minimumCorruptionPerVoidItem;
        public int voidItemCount;

        public float corruption { get; set; }
        public bool isPermanentlyCorrupted { get; set; }
        public float minimumCorruption => minimumCorruptionPerVoidItem * voidItemCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCorruption(float amount)
        {
            corruption = Mathf.Max(minimumCorruption, corruption + amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterHealServer(HealthComponent healthComponent, float amount, ProcChainMask procChainMask)
        {
            AddCorruption(-amount);
        }
    }
}
