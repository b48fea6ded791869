// Stand-in for the game (RoR2.UI.SniperTargetViewer): the scope part that marks enemies' weak points.
using UnityEngine;

namespace RoR2.UI
{
    public class SniperTargetViewer : MonoBehaviour
    {
    }
}
