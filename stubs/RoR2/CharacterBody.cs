// Stand-in for the game (RoR2.CharacterBody): a character's stats and parts.
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public float attackSpeed = 1f;
        public float damage = 12f;
        public float crit = 1f;
        public float moveSpeed = 7f;

        public bool hasEffectiveAuthority = true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }
}
