/*
 * Drives one captured plasma bolt as an orb circling its owner. ArtificerIonSurgeOrbs calls
 * Configure once after firing and SetSlot whenever the ring is re-spaced; FixedUpdate then places
 * the bolt each physics step from the shared start time, its slot and the owner's position. Alive
 * is the flag the static lists use to prune orbs, and it turns false on hit, on Retire, on owner
 * loss and whenever the component is disabled.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using RoR2.Projectile;

namespace CalveVel
{
    // 工匠环绕等离子弹 driver。
    // 本 driver 做三件事：
    //   ① 锁死寿命：把 ProjectileImpactExplosion 的 lifetime 设成极大值，并每帧清零 stopwatch，
    //      命中前永不过期
    //   ② 绕行：禁 ProjectileSimple（无限向前飞），每帧把球钉在施放者周围的球坐标位置上
    //      （半径 + 度/秒 + 上下正弦 + 入场 lerp，形态同探寻者环绕灵球）
    //   ③ 命中走原版：敌方碰撞由 ProjectileImpactExplosion 爆炸（爆炸伤害 + 连锁闪电），
    //      随后由 ArtificerIonSurgeOrbs.DetonateNoDestroyPostfix 销毁球本身。

    public class IonSurgePlasmaOrbDriver : MonoBehaviour
    {
        public GameObject Owner;
        public float Epoch;
        public float Radius;
        public float DegreesPerSecond;
        public float SineWavesPerSecond = 2f;
        public float VerticalSineWaveOffset = 0.2f;
        public float EaseInDuration = 1f;

        public bool Alive = true;

        // 绕行起始方向 = 施放者当时的正前方（Configure / SetSlot 时取）。
        private Vector3 _orbitDirection = Vector3.forward;
        private int _slot;
        private int _slotTotal;

        private Rigidbody _rb;
        private ProjectileImpactExplosion _explosion;
        private ProjectileSimple _simple;

        // 用极大 lifetime 让环绕球命中前不会过期。
        private const float NoExpiryLifetime = 1e9f;
        // ProjectileImpactExplosion 的计时字段；取不到时跳过。
        private static readonly FieldInfo StopwatchField =
            AccessTools.Field(typeof(ProjectileImpactExplosion), "stopwatch");

        /// <summary>
        /// Stops the bolt's own movement and velocity and rewrites the explosion flags so world
        /// contact is ignored and an enemy hit detonates without the bolt destroying itself. The
        /// slot defaults to 0 of 1 until SetSlot runs.
        /// </summary>
        public void Configure(GameObject owner, float epoch, float radius, float degreesPerSecond)
        {
            Owner = owner;
            Epoch = epoch;
            Radius = radius;
            DegreesPerSecond = degreesPerSecond;
            Alive = true;
            _slot = 0;
            _slotTotal = 1;
            _orbitDirection = Vector3.forward;
            var direction = owner != null ? owner.transform.forward : Vector3.forward;
            _orbitDirection = direction.normalized;

            // 关原版简单投射物引擎（无限向前飞的根因）—— 本对象的移动完全由本驱动接管。
            _simple = GetComponent<ProjectileSimple>();
            if (_simple != null) _simple.enabled = false;

            _rb = GetComponent<Rigidbody>();
            if (_rb != null)
            {
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }

            // 寿命 + impactOnWorld/destroyOnEnemy/destroyOnWorld/detonateOnEnemy 关键参数锁定
            _explosion = GetComponent<ProjectileImpactExplosion>();
            if (_explosion != null)
            {
                _explosion.lifetime = NoExpiryLifetime;
                if (StopwatchField != null) StopwatchField.SetValue(_explosion, 0f);

                // 屏蔽世界碰撞；命中敌人时爆炸，但不由原版销毁（销毁交给 DetonateNoDestroyPostfix）。
                _explosion.impactOnWorld = false;
                _explosion.destroyOnWorld = false;
                _explosion.destroyOnEnemy = false;
                _explosion.detonateOnEnemy = true;
            }

            enabled = true;
        }

        public void SetSlot(int index, int total, float epoch, GameObject owner)
        {
            // A zero or negative total is ignored, keeping the previous slot and direction.
            if (total <= 0) return;
            Epoch = epoch;
            _slot = index;
            _slotTotal = total;
            // 方向锚定在施放者当前的正前方。
            var direction = owner != null ? owner.transform.forward : Vector3.forward;
            _orbitDirection = direction.normalized;
        }

        // 重置寿命计时并重新启用驱动。
        public void Refresh()
        {
            Alive = true;
            enabled = true;
            if (_explosion != null)
            {
                if (StopwatchField != null) StopwatchField.SetValue(_explosion, 0f);
                _explosion.lifetime = NoExpiryLifetime;
            }
        }

        // 直接销毁环绕球（不爆炸）。
        public void Retire()
        {
            // Disabling also runs OnDisable, which keeps Alive false until the object is gone.
            Alive = false;
            enabled = false;
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            if (!Alive) return;
            // A destroyed owner ends the orb without an explosion.
            if (Owner == null)
            {
                Alive = false;
                Destroy(gameObject);
                return;
            }

            // 每帧清零计时，保持命中前不过期。
            if (_explosion != null && StopwatchField != null)
            {
                StopwatchField.SetValue(_explosion, 0f);
            }

            // 绕行：按纪元与角速度算出球坐标，上下正弦起伏，入场时插值。
            var since = Time.fixedTime - Epoch;
            // Example: slot 1 of 3 at 220°/s, 0.5 s after the start time, gives 120 + 110 = 230°.
            var revolveMagnitude = (_slot >= 0 && _slotTotal > 0 ? 360f * _slot / _slotTotal : 0f) + DegreesPerSecond * since;
            var targetPosition = Owner.transform.position + Quaternion.AngleAxis(revolveMagnitude, Vector3.up) * _orbitDirection * Radius;
            // Dividing by the speed turns the angle back into elapsed time plus the slot's share,
            // so orbs in different slots bob at different heights; with the defaults each rises
            // and falls twice a second by ±0.2.
            var wavePhase = revolveMagnitude / DegreesPerSecond * SineWavesPerSecond;
            targetPosition.y += Mathf.Cos(wavePhase * Mathf.PI * 2f) * VerticalSineWaveOffset;
            // Easing uses time since the shared start time, so only orbs present in its first
            // second blend in from their current position; orbs added later move straight to their
            // target.
            if (EaseInDuration > 0f && since < EaseInDuration)
            {
                targetPosition = Vector3.Lerp(transform.position, targetPosition, since / EaseInDuration);
            }
            // With a rigidbody the move goes through MovePosition; otherwise the transform is set
            // directly.
            if (_rb != null)
                _rb.MovePosition(targetPosition);
            else
                transform.position = targetPosition;
        }

        /// <summary>
        /// Any disable, including Retire and object destruction, marks the orb dead so the static
        /// lists drop it on their next prune.
        /// </summary>
        private void OnDisable()
        {
            Alive = false;
        }
    }
}
