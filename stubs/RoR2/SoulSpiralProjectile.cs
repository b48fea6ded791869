// Stand-in for the game (RoR2.SoulSpiralProjectile): marks an orb of the Seeker's Soul Spiral.
using UnityEngine;

namespace RoR2
{
    public class SoulSpiralProjectile : MonoBehaviour
    {
    }
}
