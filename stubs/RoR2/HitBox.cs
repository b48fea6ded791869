// Stand-in for the game (RoR2.HitBox): one box of a melee hit volume; its transform's scale is the box's size.
using UnityEngine;

namespace RoR2
{
    public class HitBox : MonoBehaviour
    {
    }
}
