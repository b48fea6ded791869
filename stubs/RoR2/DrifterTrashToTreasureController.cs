// Stand-in for the game (RoR2.DrifterTrashToTreasureController): the Drifter's stock passive on its body.
using UnityEngine;

namespace RoR2
{
    public class DrifterTrashToTreasureController : MonoBehaviour
    {
    }
}
