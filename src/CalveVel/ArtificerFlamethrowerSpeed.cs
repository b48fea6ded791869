using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace CalveVel
{
    /// <summary>
    /// 技炮「火焰喷射器」（Flamethrower）释放期间的移动速度独立乘区。
    /// 在 CharacterBody.RecalculateStats 之后，对处于 Flamethrower 状态的角色把最终 moveSpeed 再乘一次配置倍率。
    /// </summary>
    public static class ArtificerFlamethrowerSpeed
    {
        private const float DefaultMultiplier = 1.45f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ManualLogSource _log;

        private static FieldInfo _moveSpeedField;
        private static MethodInfo _moveSpeedSetter;
        private static bool _moveSpeedWriterTried;

        private static float _nextTick;
        /// <summary>
        /// ConditionalWeakTable lets entries go away with their CharacterBody, so destroyed bodies
        /// are not held.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<bool>> LastBoost = new ConditionalWeakTable<CharacterBody, StrongBox<bool>>();
        /// <summary>
        /// The machine list is fixed at first lookup. Machines added to a body afterwards are not
        /// seen.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>> MachineCache = new ConditionalWeakTable<CharacterBody, StrongBox<EntityStateMachine[]>>();
        private static bool _appliedLogged;
        private static bool _machinesLogged;
        private static bool _detectedLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind(
                "FlamethrowerSpeed",
                "Enabled",
                true,
                "是否启用「火焰喷射器」使用期间的移动速度独立乘区加成。false = 保持原版移速。");
            _multiplier = cfg.Bind(
                "FlamethrowerSpeed",
                "Multiplier",
                DefaultMultiplier,
                "使用火焰喷射器期间（整个技能状态，含开头预备期）的移动速度倍率（默认 1.45）。\n" +
                "独立乘区：在 CharacterBody.RecalculateStats 把基础/冲刺/道具/悬浮等所有加成结算完之后，\n" +
                "对最终 moveSpeed 再单独乘一次，不进 moveSpeedMultAdd 加法池、不与其它加成相加。\n" +
                "喷火器使用时无法冲刺（一冲刺就取消喷火状态），所以不会与冲刺倍率叠加。\n" +
                "运行期读取，改 cfg 后下次属性重算即生效，方便慢慢调。");
        }

        public static string Summary()
        {
            if (!IsEnabled)
            {
                return " [喷火移速:原版未改动]";
            }

            return " [喷火期间移速 ×" + Multiplier().ToString("0.##") + "（独立乘区）]";
        }

        public static bool IsEnabled
        {
            get { return _enabled == null || _enabled.Value; }
        }

        private static float Multiplier()
        {
            return _multiplier == null ? DefaultMultiplier : _multiplier.Value;
        }

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "喷火移速：按配置保持原版，不挂任何补丁。");
                return;
            }

            var recalculateStats = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (recalculateStats == null)
            {
                Log(LogLevel.Error, "喷火移速补丁失败：取不到 CharacterBody.RecalculateStats。");
                return;
            }

            harmony.Patch(
                recalculateStats,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerFlamethrowerSpeed), "RecalculateStatsPostfix")));
            Log(LogLevel.Info, "补丁已挂载：CharacterBody.RecalculateStats <- RecalculateStatsPostfix（喷火期间移速独立乘 " + Multiplier().ToString("0.##") + "）");

            // This resolves the moveSpeed writer once up front so the first boosted recalculation
            // does not pay for reflection.
            EnsureMoveSpeedWriter();
        }

        /// <summary>
        /// RecalculateStats 刚跑完时补一层独立乘区；保存倍率后的值会被下一轮 RecalculateStats 覆盖，
        /// 停止喷火后也会自然回到正常 moveSpeed（无需在喷火结束时主动改写属性）。
        /// </summary>
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                if (__instance == null || !ShouldBoost(__instance))
                {
                    return;
                }

                var multiplier = Multiplier();
                // A multiplier of 0 or less, or one about equal to 1, leaves the speed untouched.
                if (multiplier <= 0f || Mathf.Approximately(multiplier, 1f))
                {
                    return;
                }

                var baseSpeed = __instance.moveSpeed;
                var target = baseSpeed * multiplier;
                // A multiplier between 0 and 1 never slows the body. A zero or negative base speed
                // is also left alone.
                if (target <= baseSpeed)
                {
                    return;
                }

                // With no field or setter found, nothing is written and nothing is logged as
                // applied.
                if (!SetMoveSpeed(__instance, target))
                {
                    return;
                }

                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(
                        LogLevel.Info,
                        "喷火移速已生效：" +
                        BodyName(__instance) + " 移速 " + baseSpeed.ToString("0.##") + " → " + target.ToString("0.##") +
                        "（×" + multiplier.ToString("0.##") + " 独立乘区）");
                }
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Warning, "喷火移速：属性结算异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// 每 0.1 秒扫描一次所有角色，喷火状态进入或结束时触发一次 RecalculateStats，让倍率及时套上或撤掉。
        /// </summary>
        public static void Tick()
        {
            if (!IsEnabled)
            {
                return;
            }

            // Unscaled time keeps the 0.1 s throttle independent of the game's time scale.
            var now = Time.unscaledTime;
            if (now < _nextTick)
            {
                return;
            }

            _nextTick = now + 0.1f;

            try
            {
                var bodies = CharacterBody.readOnlyInstancesList;
                for (var i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    if (body == null)
                    {
                        continue;
                    }

                    var boost = ShouldBoost(body);
                    StrongBox<bool> last;
                    // On first sighting only the current state is recorded, with no recalculation.
                    // A RecalculateStats that runs while firing still applies the boost through
                    // the postfix.
                    if (!LastBoost.TryGetValue(body, out last))
                    {
                        LastBoost.Add(body, new StrongBox<bool>(boost));
                        continue;
                    }

                    // A recalculation is forced only on a change of state. This applies the boost
                    // when firing starts and removes it when firing ends, even if nothing else
                    // triggers a stat refresh.
                    if (last.Value != boost)
                    {
                        last.Value = boost;
                        // This reruns the postfix, which either multiplies or leaves the freshly
                        // computed vanilla speed.
                        body.RecalculateStats();
                    }
                }
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Warning, "喷火移速：状态扫描异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static bool ShouldBoost(CharacterBody body)
        {
            if (!IsEnabled || body == null)
            {
                return false;
            }

            return IsFlamethrowing(body);
        }

        private static bool IsFlamethrowing(CharacterBody body)
        {
            var components = GetMachines(body);
            if (components == null)
            {
                return false;
            }

            for (var index = 0; index < components.Length; index++)
            {
                var machine = components[index];
                if (machine == null)
                {
                    continue;
                }

                // Any state machine on the body counts, not only one with a particular name.
                if (machine.state is EntityStates.Mage.Weapon.Flamethrower)
                {
                    if (!_detectedLogged)
                    {
                        _detectedLogged = true;
                        Log(LogLevel.Info, "喷火移速：检测到 " + BodyName(body) + " 处于 Flamethrower 状态（状态机 " + machine.customName + "），移速将独立乘 " + Multiplier().ToString("0.##"));
                    }

                    return true;
                }
            }

            return false;
        }

        private static EntityStateMachine[] GetMachines(CharacterBody body)
        {
            StrongBox<EntityStateMachine[]> cached;
            if (MachineCache.TryGetValue(body, out cached))
            {
                return cached.Value;
            }

            // GetComponents returns an empty array when none exist, and that empty array is cached
            // as well.
            var components = body.GetComponents<EntityStateMachine>();
            MachineCache.Add(body, new StrongBox<EntityStateMachine[]>(components));
            if (!_machinesLogged)
            {
                _machinesLogged = true;
                var found = "";
                for (var index = 0; index < components.Length; index++)
                {
                    if (components[index] == null)
                    {
                        continue;
                    }

                    found += (found.Length > 0 ? " / " : "") + components[index].customName;
                }

                Log(LogLevel.Info, "喷火移速：已缓存 " + BodyName(body) + " 的状态机（" + components.Length + " 台：" + found + "），靠 Flamethrower 状态判断是否在喷火。");
            }

            return components;
        }

        private static bool SetMoveSpeed(CharacterBody body, float value)
        {
            // This is called here as well, so writing still works even if Patch was not the first
            // caller.
            EnsureMoveSpeedWriter();
            // A field write takes precedence over the property setter.
            if (_moveSpeedField != null)
            {
                _moveSpeedField.SetValue(body, value);
                return true;
            }

            if (_moveSpeedSetter != null)
            {
                _moveSpeedSetter.Invoke(body, new object[] { value });
                return true;
            }

            return false;
        }

        private static void EnsureMoveSpeedWriter()
        {
            if (_moveSpeedWriterTried)
            {
                return;
            }

            _moveSpeedWriterTried = true;

            // The auto-property backing field is tried first, then a plain field named moveSpeed.
            _moveSpeedField = AccessTools.Field(typeof(CharacterBody), "<moveSpeed>k__BackingField");
            if (_moveSpeedField == null)
            {
                _moveSpeedField = AccessTools.Field(typeof(CharacterBody), "moveSpeed");
            }

            var moveSpeedProperty = typeof(CharacterBody).GetProperty("moveSpeed", BindingFlags.Instance | BindingFlags.Public);
            // Passing true also returns a non-public setter.
            _moveSpeedSetter = moveSpeedProperty != null ? moveSpeedProperty.GetSetMethod(true) : null;

            if (_moveSpeedField == null && _moveSpeedSetter == null)
            {
                Log(LogLevel.Error, "喷火移速：取不到 CharacterBody.moveSpeed 的写入方式，加成不会生效。");
            }
        }

        private static string BodyName(CharacterBody body)
        {
            return body != null && !string.IsNullOrEmpty(body.name) ? body.name : "(未知角色)";
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
