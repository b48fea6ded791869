/*
 * Full-charge shots of the FireShield state get the IgniteOnHit damage flag through three Harmony
 * hooks that share one static flag, _ignitePending. The FireProjectile prefix reads the private
 * charge field by reflection and raises the flag when charge meets the threshold. Any
 * ProjectileManager.InitializeProjectile call made while the flag is up adds IgniteOnHit to that
 * projectile and clears the flag. The FireProjectile postfix clears a flag that no projectile
 * used. Init should run before Patch, because Patch and the hooks read the config entries and log
 * through _log.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;

namespace BelvoLia
{
    // ⭐防火墙（FireShield）满蓄力发出的那发实体弹射物附带「点燃」
    // （IgniteOnHit = 额外造成技能伤害 50% 的燃烧 DoT）。
    // FireShield.FireProjectile 的 Prefix 读取 charge 判定是否满蓄力，
    // ProjectileManager.InitializeProjectile 的 Postfix 在这一发射弹的 ProjectileDamage 上写入 IgniteOnHit，
    // FireShield.FireProjectile 的 Postfix 清除标记。
    internal static class FirewallIgnite
    {
        /// <summary>
        /// Config section that holds both entries bound in Init.
        /// </summary>
        private const string Section = "Operator";
        // 默认门槛：charge ≥ 0.825 视为「完全蓄力」，可在 cfg 的「Operator」段调整。
        private const float DefaultFullChargeThreshold = 0.825f;

        // ====================== 配置项 ======================
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Charge needed to ignite; read on every shot through Threshold(), so a changed value
        /// applies to the next shot.
        /// </summary>
        private static ConfigEntry<float> _threshold;
        private static ManualLogSource _log;

        // ---- 跨 Prefix/Postfix 传递：这一发是不是「满蓄力」 ----
        private static bool _ignitePending;

        /// <summary>
        /// 装配期调用一次：只绑定配置项并记下日志源。
        /// </summary>
        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            // The FirewallFullChargeIgnite entry is on by default.
            _enabled = cfg.Bind(Section, "FirewallFullChargeIgnite", true,
                "防火墙完全蓄力时发射的盾是否附带点燃（额外造成 50% 技能伤害的燃烧 DoT）。");
            _threshold = cfg.Bind(Section, "FirewallIgniteChargeThreshold", DefaultFullChargeThreshold,
                "判定「点燃门槛」的 charge（0~1）。0.825 = 530% 倍率就能点燃（默认）；\n0.999 = 只有接近真正满蓄力才点燃。");
        }

        /// <summary>装配期摘要片段：开关状态与当前门槛。</summary>
        internal static string Summary()
        {
            if (!Enabled)
            {
                return " [防火墙满蓄力点燃:关]";
            }
            // The "0.###" format prints at most three decimals, so the default prints as 0.825 and
            // 0.8 prints as 0.8.
            return " [防火墙满蓄力点燃:charge≥" + Threshold().ToString("0.###") + "]";
        }

        // =====================================================
        // Harmony patch（EntityStates.DroneTech.Weapon.FireShield.FireProjectile）
        // =====================================================

        /// <summary>
        /// 挂载补丁：FireShield.FireProjectile 的 Prefix/Postfix 与 ProjectileManager.InitializeProjectile 的 Postfix。
        /// 配置关闭时不挂；反射取不到 FireShield、其 charge 字段或目标方法时只记错误日志，不挂补丁。
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            // When disabled here, no hook is installed at all, and enabling the entry later does
            // nothing until Patch runs again.
            if (!Enabled)
            {
                _log.LogInfo("防火墙满蓄力点燃：按配置关闭。");
                return;
            }
            // Both reflection fields are set once at static init and are null when the type name
            // or field is not found.
            if (FireShieldType == null || ChargeField == null)
            {
                _log.LogError(
                    "防火墙满蓄力点燃补丁失败：取不到 FireShield 或其 charge 字段。");
                return;
            }

            MethodInfo fireProjectileMethod = AccessTools.Method(
                FireShieldType, "FireProjectile");
            // The explicit parameter types pick the overload that takes a ProjectileController and
            // a FireProjectileInfo.
            MethodInfo initializeMethod = AccessTools.Method(
                typeof(ProjectileManager),
                "InitializeProjectile",
                new Type[] { typeof(ProjectileController), typeof(FireProjectileInfo) });
            if (fireProjectileMethod == null || initializeMethod == null)
            {
                _log.LogError(
                    "防火墙满蓄力点燃补丁失败：取不到 FireShield.FireProjectile 或 ProjectileManager.InitializeProjectile。");
                return;
            }

            // The prefix and postfix bracket FireProjectile, so only projectiles set up during
            // that call can see the flag.
            harmony.Patch(fireProjectileMethod,
                prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(FirewallIgnite), nameof(FireProjectilePrefix))),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(FirewallIgnite), nameof(FireProjectilePostfix))));
            harmony.Patch(initializeMethod,
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(FirewallIgnite), nameof(InitializeProjectilePostfix))));

            _log.LogInfo(
                "补丁已挂载：DroneTech.Weapon.FireShield.FireProjectile <- FireProjectilePrefix/FireProjectilePostfix；"
              + "ProjectileManager.InitializeProjectile <- InitializeProjectilePostfix"
              + "（满蓄力盾直接实例化写入 IgniteOnHit，门槛 charge≥" + Threshold().ToString("0.###") + "）");
        }

        // =====================================================
        // 补丁体
        // =====================================================

        /// <summary>
        /// FireShield.FireProjectile 执行之前：若 charge 达到门槛则为这一发武装点燃。
        /// 任何异常只警告并取消这一发的点燃。
        /// </summary>
        private static void FireProjectilePrefix(object __instance)
        {
            // Reset first so a flag left over from an earlier call can't mark this shot.
            _ignitePending = false;
            try
            {
                if (!Enabled || __instance == null || ChargeField == null)
                {
                    return;
                }
                // Unboxing throws if the field is not a float, and the catch below then drops this
                // shot's ignite. With the default threshold, charge 0.9 arms the ignite and 0.8
                // does not.
                float charge = (float)ChargeField.GetValue(__instance);
                if (charge >= Threshold())
                {
                    _ignitePending = true;
                    _log.LogInfo("防火墙满蓄力点燃已触发：charge=" + charge.ToString("0.###")
                        + "（门槛 " + Threshold().ToString("0.###") + "），本次盾命中将附带点燃。");
                }
            }
            catch (Exception e)
            {
                _ignitePending = false;
                _log.LogWarning("防火墙满蓄力点燃 前缀异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // FireShield.FireProjectile 执行之后：清除未被消费的标记。
        private static void FireProjectilePostfix()
        {
            // Without this, a FireProjectile call that spawned no projectile would leave the flag
            // up, and the next unrelated projectile would ignite.
            _ignitePending = false;
        }

        /// <summary>
        /// ProjectileManager.InitializeProjectile Postfix：只对本补丁标记为满蓄力的那一发生效，
        /// 在射弹的 ProjectileDamage 上写入 IgniteOnHit，并清除标记。
        /// </summary>
        private static void InitializeProjectilePostfix(object[] __args)
        {
            // Every projectile in the game passes through here; all but the flagged one return at
            // once.
            if (!_ignitePending)
            {
                return;
            }
            ProjectileController controller = null;
            if (__args != null && __args.Length > 0)
            {
                // __args holds the arguments in declared order, so index 0 is the
                // ProjectileController.
                controller = __args[0] as ProjectileController;
            }
            // The cast to object makes this a plain reference check instead of Unity's overloaded
            // equality.
            if ((object)controller == null)
            {
                _log.LogWarning(
                    "防火墙满蓄力点燃：射弹初始化时取不到 ProjectileController，本次未写入点燃。");
                _ignitePending = false;
                return;
            }
            // The damage component is looked up on the same GameObject as the controller.
            ProjectileDamage dmg = controller.GetComponent<ProjectileDamage>();
            if (dmg == null)
            {
                _log.LogWarning(
                    "防火墙满蓄力点燃：本次射弹没有 ProjectileDamage 组件，未写入点燃。");
                _ignitePending = false;
                return;
            }
            // 一次性：之后的射弹不再碰 damageType。
            _ignitePending = false;

            // The flag is set on a local copy, which is then assigned back to dmg.damageType.
            DamageTypeCombo type = dmg.damageType;
            if ((type.damageType & DamageType.IgniteOnHit) != 0)
            {
                _log.LogInfo("防火墙满蓄力点燃：盾射弹原本已带 IgniteOnHit，无需重复写入。");
                return;
            }
            // The bitwise OR keeps every flag that is already set.
            type.damageType |= DamageType.IgniteOnHit;
            dmg.damageType = type;
            _log.LogInfo("防火墙满蓄力点燃：已在实例化盾射弹上写入 IgniteOnHit（damageType="
                + type.damageType + "，后续命中会带 50% 燃烧 DoT）。");
        }

        // ====================== 配置解析 ======================

        private static bool Enabled
        {
            // Reads as enabled before Init has bound the entry.
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Threshold()
        {
            // Falls back to 0.825 before Init. No range check is applied to the configured value.
            return _threshold != null ? _threshold.Value : DefaultFullChargeThreshold;
        }

        // ---------------------- 反射取值链 ----------------------

        private static readonly Type FireShieldType = AccessTools.TypeByName(
            "EntityStates.DroneTech.Weapon.FireShield");

        /// <summary>
        /// Static initializers run in textual order, so FireShieldType is already resolved here.
        /// </summary>
        private static readonly FieldInfo ChargeField = FireShieldType != null
            ? AccessTools.Field(FireShieldType, "charge")
            : null;
    }
}
