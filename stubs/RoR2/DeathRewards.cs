// Stand-in for the game (RoR2.DeathRewards): what killing a body gives.
using UnityEngine;

namespace RoR2
{
    public class DeathRewards : MonoBehaviour
    {
    }
}
