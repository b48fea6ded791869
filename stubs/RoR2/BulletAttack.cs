// Stand-in for the game (RoR2.BulletAttack).
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public uint bulletCount = 1;
        public float damage;
        public float force;
        public float procCoefficient = 1f;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName;
        public bool HitEffectNormal = true;
        public float radius;
        public bool smartCollision;
        public float trajectoryAimAssistMultiplier = 1f;
        public FalloffModel falloffModel;
        public float maxDistance = Mathf.Infinity;
        public HitCallback hitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        public enum FalloffModel
        {
            None,
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        /// <summary>Called with each hit's DamageInfo before it is dealt.</summary>
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public struct BulletHit
        {
            public HurtBox hitHurtBox;
            public HurtBox hurtBox;
            public GameObject entityObject;
        }

        public BulletAttack()
        {
            hitCallback = DefaultHitCallback;
        }

        /// <summary>Runs through the On.RoR2.BulletAttack.Fire hooks: each bullet reports the hurt boxes (not the owner's) on the aim line, within radius and maxDistance, nearest first, to hitCallback until it returns false.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Fire()
        {
            global::On.RoR2.BulletAttack.CallFire(self => self.FireBullets(), this);
        }

        private void FireBullets()
        {
            Vector3 direction = aimVector.normalized;
            // Every bullet follows aimVector exactly in this stub, since minSpread, maxSpread and
            // the spread scales are never read, unlike the game, which scatters each bullet within
            // that spread.
            for (uint i = 0; i < bulletCount; i++)
            {
                // Hurt boxes on the line, nearest first; a callback that returns true lets the bullet go on.
                System.Collections.Generic.SortedList<float, HurtBox> onLine = new System.Collections.Generic.SortedList<float, HurtBox>();
                // Only hurt boxes are tested here, so walls and terrain never stop a bullet in
                // this stub, unlike the game, whose bullets are also cast against world geometry.
                foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
                {
                    if (hurtBox.healthComponent != null && hurtBox.healthComponent.gameObject == owner) continue;
                    Vector3 toBox = hurtBox.transform.position - origin;
                    float along = Vector3.Dot(toBox, direction);
                    // A second hurt box at exactly the same distance along the line is dropped in
                    // this stub, because the sorted list cannot hold a duplicate key.
                    if (along < 0f || along > maxDistance || onLine.ContainsKey(along)) continue;
                    if ((toBox - direction * along).magnitude > radius + 0.01f) continue;
                    onLine.Add(along, hurtBox);
                }
                foreach (HurtBox hurtBox in onLine.Values)
                {
                    BulletHit hit = new BulletHit { hitHurtBox = hurtBox, hurtBox = hurtBox };
                    if (hitCallback == null || !hitCallback(this, ref hit)) break;
                }
            }
        }

        /// <summary>The same callback as DefaultHitCallback, as a field.</summary>
        public static HitCallback defaultHitCallback = (BulletAttack bulletAttack, ref BulletHit hitInfo) => DefaultHitCallback(bulletAttack, ref hitInfo);

        /// <summary>Deals the bullet's damage to the hurt box's health (after modifyOutgoingDamageCallback).</summary>
        public static HitCallback DefaultHitCallback { get; } = (BulletAttack bulletAttack, ref BulletHit hitInfo) =>
        {
            HealthComponent health = hitInfo.hitHurtBox != null ? hitInfo.hitHurtBox.healthComponent : null;
            if (health == null) return false;
            // bulletAttack.force is never put into the DamageInfo in this stub, so a bullet hit
            // pushes nothing, unlike the game, which applies the bullet's force along its
            // direction.
            DamageInfo damageInfo = new DamageInfo
            {
                damage = bulletAttack.damage,
                crit = bulletAttack.isCrit,
                attacker = bulletAttack.owner,
                inflictor = bulletAttack.weapon,
                position = hitInfo.hitHurtBox.transform.position,
                procCoefficient = bulletAttack.procCoefficient,
                damageType = bulletAttack.damageType,
                inflictedHurtbox = hitInfo.hitHurtBox,
            };
            bulletAttack.modifyOutgoingDamageCallback?.Invoke(bulletAttack, ref hitInfo, damageInfo);
            health.TakeDamage(damageInfo);
            return false;
        };
    }
}
