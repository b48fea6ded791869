// Stand-in for the game (EntityStates.AimThrowableBaseAimOnly): an aiming state that shows an arc
// and an endpoint marker (its prefabs and the marker's radius scale).
using UnityEngine;

namespace EntityStates
{
    public class AimThrowableBaseAimOnly : AimThrowableBase
    {
        public GameObject arcVisualizerPrefab;
        public GameObject endpointVisualizerPrefab;
        public float endpointVisualizerRadiusScale;
    }
}
