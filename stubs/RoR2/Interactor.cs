// Stand-in for the game (RoR2.Interactor): the part of a body that uses interactables.
using UnityEngine;

namespace RoR2
{
    public class Interactor : MonoBehaviour
    {
    }
}
