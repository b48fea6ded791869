/*
 * Turns the special grenade into a hold-to-aim throw. A Harmony prefix on
 * GenericSkill.ExecuteIfReady blocks the throw for the local player's ready grenade special and
 * records it as the skill being aimed. A hidden, persistent AimWatcher checks that skill every
 * frame. While skill4 stays down it redraws the preview through CommandoGrenadeTrajectory. When
 * skill4 comes up, Release calls ExecuteIfReady again with _fireSkill set, so the prefix lets that
 * single call through. Init has to run before Patch, because until the config entry exists
 * IsEnabled reads as true.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using System;
using System.Reflection;
using UnityEngine;

namespace SparkleCommandoTweaks
{
    internal static class CommandoGrenadeAim
    {
        /// <summary>
        /// Same section string as the trajectory options, so both settings are grouped together in
        /// the config file.
        /// </summary>
        private const string Section = "Special.碎片击伤手雷";

        /// <summary>
        /// With a zero interval, TickAim redraws on every frame the watcher runs.
        /// </summary>
        private const float DrawInterval = 0f;

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        private static bool _loggedMatch;
        private static bool _loggedNonGrenade;
        /// <summary>
        /// Skill currently held in aim mode; while it is non-null the watcher drives the preview,
        /// and Release or Cancel set it back to null.
        /// </summary>
        private static GenericSkill _aiming;
        /// <summary>
        /// Set only while Release makes its own ExecuteIfReady call, so the prefix can tell that
        /// call apart from a fresh key press.
        /// </summary>
        private static GenericSkill _fireSkill;
        private static float _nextDraw;
        /// <summary>
        /// One cap of 16 messages, shared by the clone, release and cancel log counters.
        /// </summary>
        private const int CloneLogLimit = 16;

        private static int _cloneLogCount;
        private static int _releaseLogCount;
        private static int _cancelLogCount;

        private static AimWatcher _watcher;

        /// <summary>
        /// True only when the body has an input bank and is the camera target of the first local
        /// user; other players' bodies, AI bodies, or any body the camera isn't following return
        /// false.
        /// </summary>
        internal static bool IsLocalPlayerBody(CharacterBody body)
        {
            if (body == null || body.inputBank == null) return false;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user == null || user.cameraRigController == null ||
                user.cameraRigController.targetBody == null) return false;
            return user.cameraRigController.targetBody == body;
        }

        internal static bool IsEnabled
        {
            // A missing config entry counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(Section, "HoldToAim", true,
                "「碎片击伤手雷」改为长按 R 显示预判线、松开 R 才扔出去。");
        }

        internal static string Summary()
        {
            if (!IsEnabled) return "";
            return " + 手雷长按瞄准";
        }

        internal static void Patch(Harmony harmony)
        {
            // Checked once at patch time, so a game started with the option off gets no patch and
            // no watcher, even if the option is turned on later.
            if (!IsEnabled) return;

            MethodInfo target = AccessTools.Method(typeof(GenericSkill), "ExecuteIfReady");
            if (target == null)
            {
                Log(LogLevel.Error, "手雷长按瞄准：取不到 GenericSkill.ExecuteIfReady，未挂补丁。");
                return;
            }

            harmony.Patch(target, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(CommandoGrenadeAim), "ExecuteIfReadyPrefix")));
            StartWatcher();
            Log(LogLevel.Info, "补丁已挂载：GenericSkill.ExecuteIfReady <- CommandoGrenadeAim.ExecuteIfReadyPrefix（手雷：长按瞄准）");
        }

        private static void LogNonGrenadeSpecial(GenericSkill skill)
        {
            // Logs at most once per session, and only for the body's special slot, so calls from
            // other slots don't use up the single diagnostic message.
            if (_loggedNonGrenade || skill == null || skill.skillDef == null) return;
            CharacterBody body = skill.characterBody;
            if (body == null || body.skillLocator == null || body.skillLocator.special != skill) return;
            _loggedNonGrenade = true;

            Type st = null;
            try
            {
                st = skill.skillDef.activationState.stateType;
            }
            catch (Exception)
            {
            }
            Log(LogLevel.Info, "手雷长按瞄准[诊断]：特殊技能未被识别——token=" + skill.skillDef.skillNameToken +
                "，状态=" + (st != null ? st.FullName : "null"));
        }

        /// <summary>
        /// Accepts ThrowGrenade exactly, or any state type whose name contains "Grenade" (any case)
        /// and whose namespace is null or contains "Commando"; an exception while reading the state
        /// counts as not a grenade.
        /// </summary>
        private static bool IsGrenadeSkill(SkillDef def)
        {
            if (def == null) return false;

            try
            {
                Type state = def.activationState.stateType;
                if (state == null) return false;
                if (state == typeof(ThrowGrenade)) return true;

                if (state.Name.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) < 0) return false;
                string ns = state.Namespace;
                return ns == null || ns.IndexOf("Commando", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void StartWatcher()
        {
            // Idempotent: a second Patch call reuses the existing watcher.
            if (_watcher != null) return;
            GameObject go = new GameObject("SparkleGrenadeAimWatcher");
            // Kept alive across scene loads and hidden from the hierarchy, so one watcher serves
            // the whole session.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _watcher = go.AddComponent<AimWatcher>();
        }

        /// <summary>
        /// Returning false skips the original ExecuteIfReady, so no grenade is thrown; returning
        /// true lets the game handle the call as usual.
        /// </summary>
        private static bool ExecuteIfReadyPrefix(GenericSkill __instance)
        {
            if (!IsEnabled || __instance == null) return true;

            if (!IsGrenadeSkill(__instance.skillDef))
            {
                LogNonGrenadeSpecial(__instance);
                return true;
            }

            CharacterBody body = __instance.characterBody;

            if (!IsLocalPlayerBody(body))
            {
                if (_cloneLogCount < CloneLogLimit)
                {
                    _cloneLogCount++;
                    CharacterBody camTarget = null;
                    LocalUser lu = LocalUserManager.GetFirstLocalUser();
                    if (lu != null && lu.cameraRigController != null)
                        camTarget = lu.cameraRigController.targetBody;
                    Log(LogLevel.Info, "手雷长按瞄准：放行非本地手雷 #" + _cloneLogCount +
                        "，body=" + (body == null ? "null" : body.name) +
                        "，isPlayerControlled=" + (body != null && body.isPlayerControlled) +
                        "，inputBank=" + (body != null && body.inputBank != null) +
                        "，相机目标=" + (camTarget == null ? "null" : camTarget.name));
                }
                return true;
            }

            // The pending skill is cleared before the comparison; if it matches, this is Release's
            // own throw and it passes through, otherwise the value is put back for the call still
            // in progress.
            if (_fireSkill != null)
            {
                GenericSkill pending = _fireSkill;
                _fireSkill = null;
                if (pending == __instance) return true;
                _fireSkill = pending;
            }

            // Only the special slot is held; a grenade state bound to another slot fires normally.
            if (body == null || body.skillLocator == null || body.skillLocator.special != __instance)
                return true;

            // When IsReady is false the call goes to the original method and no aim mode starts.
            if (!__instance.IsReady()) return true;

            if (!_loggedMatch)
            {
                _loggedMatch = true;
                Log(LogLevel.Info, "手雷长按瞄准：已识别技能（状态 " + __instance.skillDef.activationState.stateType.Name +
                    "），按住不再直接投掷。");
            }

            // Repeat calls for the same skill leave the draw timer alone; a new skill resets it to
            // 0, so the next tick draws at once.
            if (_aiming != __instance)
            {
                _aiming = __instance;
                _nextDraw = 0f;
            }
            return false;
        }

        internal static GenericSkill AimingSkill
        {
            get { return _aiming; }
        }

        /// <summary>
        /// Drawing errors are logged and swallowed, so one bad frame doesn't break the watcher's
        /// loop.
        /// </summary>
        internal static void TickAim(CharacterBody body)
        {
            if (Time.time < _nextDraw) return;
            _nextDraw = Time.time + DrawInterval;
            try
            {
                CommandoGrenadeTrajectory.DrawAimArc(body);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "手雷瞄准预演异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        internal static void Release()
        {
            // Aim state and preview are cleared before anything can throw, so a failed throw can't
            // leave aim mode stuck.
            GenericSkill skill = _aiming;
            _aiming = null;
            CommandoGrenadeTrajectory.ClearPreview();
            if (skill == null) return;

            CharacterBody body = skill.characterBody;
            bool canFire = skill.IsReady();
            if (_releaseLogCount < CloneLogLimit)
            {
                _releaseLogCount++;
                Log(LogLevel.Info, "手雷松手 #" + _releaseLogCount +
                    "：isLocal=" + IsLocalPlayerBody(body) +
                    "，isReady=" + canFire +
                    "，body=" + (body == null ? "null" : body.name));
            }
            // If the camera has moved to another body by the time the key is released, the aim is
            // dropped without a throw.
            if (!IsLocalPlayerBody(body)) return;

            // Lets the prefix pass this call; finally clears it even if ExecuteIfReady throws.
            _fireSkill = skill;
            try
            {
                if (canFire) skill.ExecuteIfReady();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "手雷松手投掷异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                _fireSkill = null;
            }
        }

        /// <summary>
        /// Drops the aim without throwing; a null reason skips the log line.
        /// </summary>
        internal static void Cancel(string reason = null)
        {
            if (reason != null && _cancelLogCount < CloneLogLimit)
            {
                _cancelLogCount++;
                Log(LogLevel.Info, "手雷瞄准被取消 #" + _cancelLogCount + "：原因=" + reason);
            }
            _aiming = null;
            CommandoGrenadeTrajectory.ClearPreview();
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    /// <summary>
    /// Per-frame driver, with checks in this order: a lost or non-local body cancels, a missing
    /// input bank cancels, skill4 no longer held releases (throws), and otherwise the arc is
    /// redrawn.
    /// </summary>
    internal sealed class AimWatcher : MonoBehaviour
    {
        private void Update()
        {
            GenericSkill skill = CommandoGrenadeAim.AimingSkill;
            if (skill == null) return;

            CharacterBody body = skill.characterBody;
            if (body == null || !CommandoGrenadeAim.IsLocalPlayerBody(body))
            {
                CommandoGrenadeAim.Cancel("watcher:非本地/无身体");
                return;
            }

            if (body.inputBank == null)
            {
                CommandoGrenadeAim.Cancel("watcher:无inputBank");
                return;
            }

            if (!body.inputBank.skill4.down)
            {
                CommandoGrenadeAim.Release();
                return;
            }

            CommandoGrenadeAim.TickAim(body);
        }
    }
}
