// Stand-in for the game (RoR2.HurtBox).
using UnityEngine;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
