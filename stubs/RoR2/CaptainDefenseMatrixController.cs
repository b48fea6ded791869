// Stand-in for the game (RoR2.CaptainDefenseMatrixController): the component on a holder of the
// defense matrix item (the code looks it up by name).
using UnityEngine;

namespace RoR2
{
    public class CaptainDefenseMatrixController : MonoBehaviour
    {
    }
}
