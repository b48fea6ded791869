// Stand-in for the game (RoR2.CharacterDeathBehavior): what a body does when it dies.
using UnityEngine;

namespace RoR2
{
    public class CharacterDeathBehavior : MonoBehaviour
    {
    }
}
