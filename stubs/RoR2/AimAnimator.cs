// Stand-in for the game (RoR2.AimAnimator): turns a model toward where its body aims.
using UnityEngine;

namespace RoR2
{
    public class AimAnimator : MonoBehaviour
    {
    }
}
