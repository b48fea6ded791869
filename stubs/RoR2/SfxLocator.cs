// Stand-in for the game (RoR2.SfxLocator): a body's named sounds.
using UnityEngine;

namespace RoR2
{
    public class SfxLocator : MonoBehaviour
    {
    }
}
