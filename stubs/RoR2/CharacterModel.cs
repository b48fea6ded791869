// Stand-in for the game (RoR2.CharacterModel): a body's rendered model.
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
    }
}
