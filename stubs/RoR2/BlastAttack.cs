// Stand-in for the game (RoR2.BlastAttack).
using UnityEngine;

namespace RoR2
{
    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        /// <summary>Hits each live hurtbox not on the attacker team within radius of position once (baseDamage each).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Result Fire()
        {
            System.Collections.Generic.List<HitPoint> hits = new System.Collections.Generic.List<HitPoint>();
            // Every hurt box is tested on its own, so a body with several hurt boxes in range
            // takes baseDamage once for each in this stub, unlike the game, which hits each health
            // component at most once per blast.
            foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
            {
                HealthComponent health = hurtBox.healthComponent;
                if (health == null || Vector3.Distance(hurtBox.transform.position, position) > radius) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker != null && health.gameObject == attacker) continue;
                CharacterBody body = health.GetComponent<CharacterBody>();
                if (teamIndex != TeamIndex.None && body != null && body.teamComponent != null && body.teamComponent.teamIndex == teamIndex) continue;
                hits.Add(new HitPoint { hurtBox = hurtBox });
                // baseForce, bonusForce, falloffModel and impactEffect are never read in this
                // stub: each hit deals the full baseDamage with no push and no effect, unlike the
                // game, which scales damage by falloff and applies the blast's force.
                health.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, position = hurtBox.transform.position, procCoefficient = procCoefficient, damageType = damageType });
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
    }
}
