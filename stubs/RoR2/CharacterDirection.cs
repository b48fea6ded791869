// Stand-in for the game (RoR2.CharacterDirection): which way a character's model faces.
using UnityEngine;

namespace RoR2
{
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get; set; }
        public Vector3 animatorForward { get; set; }
        public float turnSpeed = 360f;
        public float yaw;
        public float pitch;
    }
}
