using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using UnityEngine;

namespace SparkleCommandoTweaks
{
    /// <summary>
    /// R「火力压制」（FireBarrage）：攻速收益 ×1.5（只作用于射击间隔），子弹数 6 → 9。
    /// </summary>
    internal static class CommandoBarrageTweaks
    {
        private const string Section = "Special.火力压制";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _attackSpeedGain;
        private static ConfigEntry<int> _bulletCount;
        private static bool _logged;

        /// <summary>The state's attack speed as read on enter (BaseState keeps it private).</summary>
        private static readonly FieldInfo _attackSpeedStatField = AccessTools.Field(typeof(BaseState), "attackSpeedStat");

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "Enabled", true,
                "是否启用「火力压制」调整（攻速收益 ×1.5、子弹数 6 → 9）。");
            _attackSpeedGain = config.Bind(Section, "AttackSpeedGainMultiplier", 1.5f,
                "攻速收益倍率，只作用于射击间隔：间隔 = 原版基础间隔 ÷ (1 + (攻速 - 1) × 倍率)。1 = 原版。");
            _bulletCount = config.Bind(Section, "BulletCount", 9,
                "每次施放打出的子弹数（原版 6）。原版按攻速多打的子弹按同一比例放大。");
        }

        internal static void Patch(Harmony harmony)
        {
            var onEnter = AccessTools.Method(typeof(FireBarrage), "OnEnter");
            if (onEnter == null)
            {
                _log.LogError("找不到 FireBarrage.OnEnter，「火力压制」调整未生效。");
                return;
            }
            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CommandoBarrageTweaks), nameof(OnEnterPostfix))));
            _log.LogInfo("补丁已挂载：FireBarrage.OnEnter <- CommandoBarrageTweaks（攻速收益 ×" + _attackSpeedGain.Value.ToString("0.##")
                + "，子弹数 → " + _bulletCount.Value + "）");
        }

        /// <summary>
        /// OnEnter has set the vanilla interval and count; both are worked out again here from the
        /// base values. Example: attack speed 2 gives an interval of base / 2.5 instead of base / 2.
        /// </summary>
        public static void OnEnterPostfix(FireBarrage __instance)
        {
            try
            {
                if (!_enabled.Value || __instance == null || _attackSpeedStatField == null)
                {
                    return;
                }

                float attackSpeed = (float)_attackSpeedStatField.GetValue(__instance);
                float gain = 1f + (attackSpeed - 1f) * _attackSpeedGain.Value;
                // A gain at or below zero would stall or reverse the barrage, so the vanilla
                // interval is kept then.
                if (gain > 0f)
                {
                    __instance.durationBetweenShots = FireBarrage.baseDurationBetweenShots / gain;
                }

                // The count is scaled by BulletCount / base, so 6 becomes 9 at the defaults.
                if (FireBarrage.baseBulletCount > 0 && _bulletCount.Value > 0)
                {
                    __instance.bulletCount = Mathf.RoundToInt(__instance.bulletCount * (float)_bulletCount.Value / FireBarrage.baseBulletCount);
                }

                if (!_logged)
                {
                    _logged = true;
                    _log.LogInfo("「火力压制」已调整：射击间隔 " + __instance.durationBetweenShots.ToString("0.###")
                        + " 秒（攻速 " + attackSpeed.ToString("0.##") + "，收益 ×" + _attackSpeedGain.Value.ToString("0.##")
                        + "），子弹数 " + __instance.bulletCount + "。");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("「火力压制」调整异常: " + ex.Message);
            }
        }
    }
}
