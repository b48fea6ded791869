// Stand-in for the game (RoR2.ModelLocator): finds a body's model and its animator.
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;

        public Animator modelAnimator => modelTransform != null ? modelTransform.GetComponent<Animator>() : null;
    }
}
