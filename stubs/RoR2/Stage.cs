// Stand-in for the game (RoR2.Stage): the level being played.
using UnityEngine;

namespace RoR2
{
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; set; }

        public static event System.Action<Stage> onStageStartGlobal;
    }
}
