// Stand-in for the game (RoR2.OverlapAttack): a melee hit volume's damage numbers. Fire hits, once
// each, the live hurt boxes inside any box of hitBoxGroup (a box's size is its transform's scale)
// that are not the attacker's or on its team.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class OverlapAttack
    {
        public float damage;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public HitBoxGroup hitBoxGroup;
        private readonly List<HealthComponent> _ignored = new List<HealthComponent>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Fire()
        {
            if (hitBoxGroup == null || hitBoxGroup.hitBoxes == null) return false;
            bool hit = false;
            foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
            {
                HealthComponent health = hurtBox.healthComponent;
                if (health == null || _ignored.Contains(health) || (attacker != null && health.gameObject == attacker)) continue;
                TeamComponent team = health.GetComponent<TeamComponent>();
                if (teamIndex != TeamIndex.None && team != null && team.teamIndex == teamIndex) continue;
                if (!Inside(hurtBox.transform.position)) continue;
                _ignored.Add(health);
                health.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, procCoefficient = procCoefficient, damageType = damageType, position = hurtBox.transform.position });
                hit = true;
            }
            return hit;
        }

        /// <summary>
        /// Tests only a hurt box's position against unrotated boxes, while the game overlaps each
        /// rotated hit box with hurt box colliders.
        /// </summary>
        private bool Inside(Vector3 point)
        {
            foreach (HitBox box in hitBoxGroup.hitBoxes)
            {
                if (box == null) continue;
                Vector3 d = point - box.transform.position;
                Vector3 half = box.transform.lossyScale * 0.5f;
                if (Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z) return true;
            }
            return false;
        }
    }
}
