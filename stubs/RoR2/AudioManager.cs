// Stand-in for the game (RoR2.AudioManager): the player's volume settings, in percent (0..100).
using UnityEngine;

namespace RoR2
{
    public class AudioManager : MonoBehaviour
    {
        public static float volumeMaster { get; set; } = 100f;
        public static float volumeSfx { get; set; } = 100f;
    }
}
