// Stand-in for the character-controller library (KinematicCharacterController.KinematicCharacterMotor):
// moves a character; its simulation keeps the pose it starts the next step from.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 BaseVelocity;
        public Vector3 InitialTickPosition;
        public Quaternion InitialTickRotation = Quaternion.identity;
        private Vector3 _initialSimulationPosition;
        private Quaternion _initialSimulationRotation = Quaternion.identity;
        private Vector3 _transientPosition;
        private bool _mustUnground;
        private float _mustUngroundTimeCounter;
    }
}
