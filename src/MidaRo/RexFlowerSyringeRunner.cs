/*
 * A per-flower component that makes a spawned flower fire volleys of syringe projectiles at its
 * AI's current enemy, using its owner's damage, crit and attack speed. Ensure attaches it once.
 * FixedUpdate then resolves the owner body, fires any pending shot through PumpShots, and starts a
 * new volley through StartVolley only when the cooldown timer has run out and every shot of the
 * previous volley has been spent. StartVolley fixes the prefabs, damage, crit and spread for the
 * whole volley, PumpShots releases one shot per interval and re-aims each time, and FireOneShot
 * fans the shots out by yaw.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace MidaRo
{
    internal sealed class RexFlowerSyringeRunner : MonoBehaviour
    {
        private GameObject _flower;
        // 上一发的瞄准方向，目标暂时丢失时沿用。
        private Vector3 _lastAim = Vector3.forward;
        private GameObject _owner;
        private CharacterBody _ownerBody;
        /// <summary>
        /// Counts down the cooldown in fixed-step seconds. It is reset only when a new volley is
        /// due.
        /// </summary>
        private float _timer;
        private bool _ownerMissingLogged;
        private int _shotCount;
        /// <summary>
        /// While _shotIndex is below _shotCount, a volley is in progress; both start at 0, so no
        /// volley is pending at first.
        /// </summary>
        private int _shotIndex;
        private float _nextShotAt;
        private float _shotInterval;
        private float _yawSpread;
        private float _damage;
        private float _force;
        /// <summary>
        /// Crit is rolled once per volley, so every shot in a volley either crits or does not.
        /// </summary>
        private bool _crit;
        private int _specialIndex;
        private GameObject _normalPrefab;
        private GameObject _finalPrefab;
        /// <summary>
        /// Updated only when aiming succeeds, so a shot fired with the previous aim also reuses the
        /// previous origin.
        /// </summary>
        private Vector3 _shotOrigin;

        // 给衍生体挂上注射组件，每根只挂一次。
        internal static void Ensure(GameObject flower)
        {
            // Skips objects for which RexFlowerSyringe.IsTreebotHost returns true, as well as
            // objects that already carry a runner.
            if (flower == null || RexFlowerSyringe.IsTreebotHost(flower))
            {
                return;
            }

            if (flower.GetComponent<RexFlowerSyringeRunner>() != null)
            {
                return;
            }

            RexFlowerSyringeRunner runner = flower.AddComponent<RexFlowerSyringeRunner>();
            runner._flower = flower;
            // A zero timer means the first volley is attempted on the first tick after the owner
            // is found.
            runner._timer = 0f;
        }

        private void FixedUpdate()
        {
            try
            {
                if (!RexFlowerSyringe.IsEnabled || !NetworkServer.active)
                {
                    return;
                }

                if (_flower == null)
                {
                    // Once the flower object is gone, the runner removes itself.
                    Destroy(this);
                    return;
                }

                ResolveOwner();
                if (_owner == null || _ownerBody == null)
                {
                    return;
                }

                // Pending shots are pumped before the cooldown check, so a volley keeps firing
                // while the timer counts down.
                PumpShots();
                _timer -= Time.fixedDeltaTime;
                if (_timer > 0f || _shotIndex < _shotCount)
                {
                    return;
                }

                // A volley that cannot start, for lack of data or a target, is retried after 0.1
                // s. A successful one waits the interval that IntervalFor computes from the owner
                // body.
                _timer = StartVolley() ? RexFlowerSyringe.IntervalFor(_ownerBody) : 0.1f;
            }
            catch (Exception ex)
            {
                RexFlowerSyringe.LogWarning("衍生体注射异常（已忽略本帧）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private void ResolveOwner()
        {
            // After both references are found, they are kept until either of them becomes null.
            if (_ownerBody != null && _owner != null)
            {
                return;
            }

            GameObject owner = FindOwnerGameObject();
            if (owner == null)
            {
                if (!_ownerMissingLogged)
                {
                    _ownerMissingLogged = true;
                    RexFlowerSyringe.LogWarning("衍生体注射：暂时找不到雷克斯本体，会自动重试。");
                }
                return;
            }

            CharacterBody body = owner.GetComponent<CharacterBody>();
            if (body == null)
            {
                return;
            }

            _owner = owner;
            _ownerBody = body;
        }

        // 先走「Deployable → ownerMaster → body」；
        // 取不到再从衍生体 master 反查主人，最后退回场上的雷克斯本体。
        private GameObject FindOwnerGameObject()
        {
            // Tries three sources in order: the Deployable's owner master, then the owner derived
            // from the flower's master, then a scene-wide search for the Treebot body.
            CharacterBody flowerBody = FlowerBody();
            CharacterMaster flowerMaster = flowerBody != null ? flowerBody.master : null;

            Deployable deployable = _flower.GetComponent<Deployable>();
            if (deployable == null)
            {
                deployable = _flower.GetComponentInParent<Deployable>();
            }
            if (deployable == null)
            {
                deployable = _flower.GetComponentInChildren<Deployable>();
            }

            if (deployable != null && deployable.ownerMaster != null)
            {
                GameObject owner = deployable.ownerMaster.GetBodyObject();
                if (owner != null)
                {
                    return owner;
                }
            }

            if (flowerMaster != null)
            {
                GameObject owner = RexFlowerSyringe.OwnerBodyObjectFrom(flowerMaster);
                if (owner != null)
                {
                    return owner;
                }
            }

            return RexFlowerSyringe.FindTreebotBodyObject();
        }

        private CharacterBody FlowerBody()
        {
            CharacterBody body = _flower.GetComponent<CharacterBody>();
            if (body == null)
            {
                // Also checks parents, in case the runner sits on a child of the body's object.
                body = _flower.GetComponentInParent<CharacterBody>();
            }
            return body;
        }

        private bool StartVolley()
        {
            int count;
            GameObject normalPrefab;
            GameObject finalPrefab;
            float damageCoefficient;
            float force;
            float yawSpread;
            if (!RexFlowerSyringe.TryGetVolley(out count, out normalPrefab, out finalPrefab,
                out damageCoefficient, out force, out yawSpread))
            {
                // Without volley data, nothing changes and FixedUpdate retries 0.1 s later.
                return false;
            }

            // 瞄准衍生体 AI 当前锁定的敌人（BaseAI.currentEnemy），没有目标就不开火。
            Vector3 aim;
            bool outOfRange;
            if (!TryResolveAim(out aim, out outOfRange))
            {
                return false;
            }

            _shotCount = count;
            _shotIndex = 0;
            _normalPrefab = normalPrefab;
            _finalPrefab = finalPrefab;
            _yawSpread = yawSpread;
            // The damage coefficient scales the owner's current damage. Example: 0.5 × 20 gives 10
            // per shot, fixed for the rest of the volley.
            _damage = damageCoefficient * _ownerBody.damage;
            _force = force;
            _crit = Util.CheckRoll(_ownerBody.crit, _ownerBody.master);
            // Picks which shot uses the final prefab: the first shot when
            // FirstSyringeSpecialEnabled is on, otherwise the last.
            _specialIndex = RexSyringe.FirstSyringeSpecialEnabled ? 0 : count - 1;
            _lastAim = aim;

            // 每发间隔按主人攻速计算。
            _shotInterval = RexFlowerSyringe.ShotIntervalFor(_ownerBody, count);
            // Setting the next shot time to now lets the next FixedUpdate's PumpShots fire the
            // first shot right away.
            _nextShotAt = Time.time;
            RexFlowerSyringe.LogFirstVolley(count, _ownerBody.attackSpeed, _shotInterval);
            return true;
        }

        private void PumpShots()
        {
            if (_shotIndex >= _shotCount || Time.time < _nextShotAt)
            {
                return;
            }

            int index = _shotIndex;
            _shotIndex++;
            // The index advances before aiming, so a shot that is skipped still uses up its slot.
            _nextShotAt = Time.time + _shotInterval;

            // 每发现取：目标超距则停止本轮，目标暂时丢失则沿用上一发的朝向。
            Vector3 aim;
            bool outOfRange;
            if (TryResolveAim(out aim, out outOfRange))
            {
                _lastAim = aim;
            }
            else if (outOfRange)
            {
                // Going out of range ends the volley early. The cooldown timer keeps running from
                // its previous value.
                _shotIndex = _shotCount;
                return;
            }
            else
            {
                // A lost target or one that is too close keeps the volley going in the last known
                // direction.
                aim = _lastAim;
            }

            FireOneShot(index, aim);
        }

        private bool TryResolveAim(out Vector3 aim, out bool outOfRange)
        {
            aim = Vector3.forward;
            outOfRange = false;

            // 目标取衍生体 BaseAI 的 currentEnemy：先从 master 取 BaseAI，没有再从 body 取。
            CharacterBody body = FlowerBody();
            CharacterMaster master = body != null ? body.master : null;
            BaseAI ai = master != null ? master.GetComponent<BaseAI>() : null;
            if (ai == null && body != null)
            {
                ai = body.GetComponent<BaseAI>();
            }
            if (ai == null)
            {
                return false;
            }

            BaseAI.Target target = ai.currentEnemy;
            if (target == null || target.gameObject == null)
            {
                return false;
            }

            // Shots start from the flower's aim origin when it has an input bank, otherwise from
            // its transform.
            Vector3 shotOrigin = body != null && body.inputBank != null
                ? body.inputBank.aimOrigin
                : _flower.transform.position;
            Vector3 bullseye;
            if (!target.GetBullseyePosition(out bullseye))
            {
                bullseye = target.gameObject.transform.position;
            }

            Vector3 to = bullseye - shotOrigin;
            // A target within 0.5 m of the origin (0.25 squared) cannot be aimed at. This counts
            // as a temporary loss, not as out of range.
            if (to.sqrMagnitude < 0.25f)
            {
                return false;
            }

            // 攻击距离上限：以衍生体本体与目标衡量，超距不瞄不射。
            float limit = RexFlowerSyringe.MaxTargetDistance;
            // Range is measured from the flower's transform, not from the shot origin. An infinite
            // limit turns the check off.
            float sqr = (bullseye - _flower.transform.position).sqrMagnitude;
            if (!float.IsPositiveInfinity(limit) && sqr > limit * limit)
            {
                outOfRange = true;
                RexFlowerSyringe.LogFirstOutOfRange(limit, Mathf.Sqrt(sqr));
                return false;
            }

            aim = to.normalized;
            _shotOrigin = shotOrigin;
            return true;
        }

        private void FireOneShot(int i, Vector3 aim)
        {
            // 以瞄准方向的上方为轴，按编号左右散开；1 发就是中心。
            float offset = (float)Mathf.FloorToInt(i - (_shotCount - 1) * 0.5f) / Mathf.Max(1, _shotCount - 1) * _yawSpread;
            // The axis is the aim direction's local up, so the spread is horizontal relative to
            // the aim.
            Vector3 axis = Util.QuaternionSafeLookRotation(aim) * Vector3.up;
            Vector3 direction = Quaternion.AngleAxis(offset, axis) * aim;
            GameObject prefab;
            if (RexSyringe.AllSyringesSpecialEnabled)
            {
                // When every syringe is special, the final prefab is used for all shots, falling
                // back to the normal prefab if it is missing.
                prefab = _finalPrefab != null ? _finalPrefab : _normalPrefab;
            }
            else
            {
                prefab = i == _specialIndex && _finalPrefab != null ? _finalPrefab : _normalPrefab;
            }

            FireProjectileInfo fireInfo = default(FireProjectileInfo);
            fireInfo.projectilePrefab = prefab;
            fireInfo.position = _shotOrigin;
            fireInfo.rotation = Util.QuaternionSafeLookRotation(direction);
            // The owner is the Treebot body rather than the flower, so damage and kills are
            // credited to the owner.
            fireInfo.owner = _owner;
            fireInfo.damage = _damage;
            fireInfo.force = _force;
            fireInfo.crit = _crit;
            fireInfo.damageColorIndex = DamageColorIndex.Default;
            fireInfo.target = null;
            fireInfo.damageTypeOverride = RexFlowerSyringe.GenericPrimaryOverride();
            ProjectileManager.instance.FireProjectile(fireInfo);
        }
    }
}
