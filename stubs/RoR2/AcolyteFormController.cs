// Stand-in for the game (RoR2.AcolyteFormController): which form the Acolyte is in.
using UnityEngine;

namespace RoR2
{
    public class AcolyteFormController : MonoBehaviour
    {
        public bool isEchoForm { get; set; }

        public bool inTransformation { get; set; }
    }
}
