// Stand-in for the game (RoR2.SceneInfo): the loaded stage's scene object; a new stage has a new one.
using UnityEngine;

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; set; }
    }
}
