// Stand-in for the game (RoR2.CameraRigController): a camera and the body it follows.
using UnityEngine;

namespace RoR2
{
    public class CameraRigController : MonoBehaviour
    {
        public CharacterBody targetBody { get; set; }
    }
}
