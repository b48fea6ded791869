// Stand-in for the game (RoR2.HealthComponent): a body's health.
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public CharacterBody body => GetComponent<CharacterBody>();
    }
}
