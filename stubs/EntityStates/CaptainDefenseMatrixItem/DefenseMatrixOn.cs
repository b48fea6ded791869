// Stand-in for the game (EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn): the defense
// matrix item's active state; tracerEffectPrefab is its tracer effect.
using UnityEngine;

namespace EntityStates.CaptainDefenseMatrixItem
{
    public class DefenseMatrixOn : BaseState
    {
        public static GameObject tracerEffectPrefab;
    }
}
