// Stand-in for the character-controller library (KinematicCharacterController.BaseCharacterController):
// a character's controller, driving the KinematicCharacterMotor on its object.
using UnityEngine;

namespace KinematicCharacterController
{
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }
}
