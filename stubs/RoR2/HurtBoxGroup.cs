// Stand-in for the game (RoR2.HurtBoxGroup): a body's hurtboxes; while hurtBoxesDeactivatorCounter is
// above 0 they are off.
using UnityEngine;

namespace RoR2
{
    public class HurtBoxGroup : MonoBehaviour
    {
        public int hurtBoxesDeactivatorCounter { get; set; }

        public HurtBox[] hurtBoxes;
    }
}
