/*
 * Init binds the switch that Patch reads to decide whether to install a postfix on
 * ProjectileExplosion.InitializeChild. The postfix passes each new child through a chain of early
 * returns and only then overwrites its proc coefficient. The ToolbotBody index is looked up lazily
 * on the first candidate bomblet and cached in a static field shared by all calls. Logging is
 * capped: one warning for the first rejected owner and info lines for the first five changes.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace QualaRia
{
    /// <summary>
    /// 把爆破筒分裂出来的小炸弹（名字含 "Bomblet" 的子射弹）的 blastProcCoefficient 从 0.3 提升到 0.7，
    /// 主筒保持 1。
    ///
    /// 补丁方式：后置补丁 ProjectileExplosion.InitializeChild(GameObject)（唯一入参 = 刚生成的子物体）。
    /// 后缀只在子物体的 blastProcCoefficient 仍为原版 0.3、且父射弹的 owner 是 ToolbotBody 时才改，
    /// 不碰任何别的爆炸、也不碰主筒。
    /// </summary>
    internal static class BlastCanisterChildProc
    {
        const string Section = "Toolbot";
        const float VanillaChildProc = 0.3f;   // 小炸弹原版 blastProcCoefficient
        const float NewChildProc = 0.7f;       // 修正后

        static ConfigEntry<bool> _enabled;     // BlastCanisterChildProc
        static ManualLogSource _log;

        /// <summary>
        /// Set after the first lookup attempt, so BodyCatalog is queried only once even when the
        /// lookup finds nothing.
        /// </summary>
        static bool _indexTried;
        /// <summary>
        /// Counts changed bomblets; only the first five are logged.
        /// </summary>
        static int _patchedCount;
        /// <summary>
        /// Limits the wrong-owner warning to one per session.
        /// </summary>
        static bool _loggedFirst;

        internal static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "BlastCanisterChildProc", true,
                "爆破筒分裂出的小炸弹触发系数是否由 0.3 提升到 0.7（主筒仍为 1）。");
        }

        internal static string Summary()
        {
            // Also reports the vanilla text when Init has not run.
            if (_enabled == null || !_enabled.Value)
            {
                return " [爆破筒小炸弹触发系数:按配置保持原版]";
            }
            return " [爆破筒小炸弹触发系数:0.3→0.7]";
        }

        internal static void Patch(Harmony harmony)
        {
            // Only an explicit false skips the install. The postfix still rechecks the setting on
            // every call, so turning it off at runtime stops further changes.
            if (_enabled != null && !_enabled.Value)
            {
                _log.LogInfo("爆破筒小炸弹触发系数：按配置保持原版（0.3）。");
                return;
            }
            MethodInfo target = AccessTools.Method(typeof(ProjectileExplosion), "InitializeChild");
            MethodInfo post = AccessTools.Method(typeof(BlastCanisterChildProc), "InitializeChildPostfix");
            if (target == null || post == null)
            {
                _log.LogError("爆破筒 proc 补丁失败：取不到 ProjectileExplosion.InitializeChild / 后缀方法。");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix: null,
                    postfix: new HarmonyMethod(post));
                _log.LogInfo("补丁已挂载：ProjectileExplosion.InitializeChild <- BlastCanisterChildProc.InitializeChildPostfix（小炸弹 blastProcCoefficient "
                    + VanillaChildProc.ToString("0.#") + " → " + NewChildProc.ToString("0.#") + "）");
            }
            catch (Exception ex)
            {
                _log.LogError("爆破筒 proc 补丁失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // InitializeChild(GameObject newChild) —— __args 里只有一个元素
        public static void InitializeChildPostfix(ProjectileExplosion __instance, object[] __args)
        {
            try
            {
                // Harmony fills __args with the original call's arguments; a missing or empty
                // array means there is no child to inspect.
                if (_enabled == null || !_enabled.Value || __instance == null || __args == null || __args.Length == 0)
                {
                    return;
                }
                GameObject child = __args[0] as GameObject;
                if (child == null)
                {
                    return;
                }

                // 只动小炸弹：名字里含 "Bomblet"（不区分大小写）
                string childName = child.name ?? string.Empty;
                // Case-insensitive substring match; children without "Bomblet" in the name pass
                // through unchanged.
                if (childName.IndexOf("Bomblet", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                ProjectileExplosion childExplosion = child.GetComponent<ProjectileExplosion>();
                if (childExplosion == null)
                {
                    return;
                }

                // 认出是原版的 0.3 再改，避免改到别的数值
                float before = childExplosion.blastProcCoefficient;
                // The 0.001 tolerance absorbs float rounding around 0.3. A child already at any
                // other value, including 0.7 from an earlier change, is left alone, so the change
                // never applies twice.
                if (Mathf.Abs(before - VanillaChildProc) > 0.001f)
                {
                    return;
                }

                // 只给 ToolbotBody 发射的射弹分裂出的小炸弹改，别的爆炸一律不动
                if (!_indexTried)
                {
                    // If this single lookup returns BodyIndex.None, it is never retried and every
                    // later bomblet stays at 0.3.
                    _indexTried = true;
                    _toolbotIndex = BodyCatalog.FindBodyIndex("ToolbotBody");
                }
                if (_toolbotIndex == BodyIndex.None)
                {
                    return;
                }

                // The owner is taken from the parent explosion's ProjectileController, not the
                // child's.
                FieldInfo controllerField = AccessTools.Field(typeof(ProjectileExplosion), "projectileController");
                ProjectileController pc = controllerField != null
                    ? controllerField.GetValue(__instance) as ProjectileController
                    : null;
                CharacterBody ownerBody = pc != null && pc.owner != null
                    ? pc.owner.GetComponent<CharacterBody>()
                    : null;

                // A missing controller, owner or body is treated the same as a non-Toolbot owner.
                if (ownerBody == null || ownerBody.bodyIndex != _toolbotIndex)
                {
                    if (!_loggedFirst)
                    {
                        _loggedFirst = true;
                        _log.LogWarning("爆破筒 proc：分裂时父 owner 取不到或非 Toolbot（body="
                            + (ownerBody != null ? ownerBody.name : "null") + "），本次未改。");
                    }
                    return;
                }

                // Only the child's component is written; the parent keeps its own coefficient.
                childExplosion.blastProcCoefficient = NewChildProc;
                _patchedCount++;
                if (_patchedCount <= 5)
                {
                    _log.LogInfo("爆破筒小炸弹触发系数已改：" + before.ToString("0.#") + " → " + NewChildProc.ToString("0.#")
                        + "（子射弹 " + childName + "，第 " + _patchedCount.ToString() + " 枚）。");
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed so it does not escape the postfix into
                // InitializeChild's caller.
                _log.LogWarning("爆破筒 proc 判定异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Starts as None and is only filled by the lazy lookup in the postfix.
        /// </summary>
        static BodyIndex _toolbotIndex = BodyIndex.None;
    }
}
