// Stand-in for the game (RoR2.HitBoxGroup): the boxes of one melee hit volume.
using UnityEngine;

namespace RoR2
{
    public class HitBoxGroup : MonoBehaviour
    {
        public HitBox[] hitBoxes;
    }
}
