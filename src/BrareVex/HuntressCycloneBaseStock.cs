/*
 * TryPatch is the only entry that changes game data, and callers may invoke it repeatedly. It does
 * nothing while BodyCatalog is unavailable, then walks the Huntress prefab's secondary skill
 * family and edits each variant IsCyclone accepts through cached reflection handles. After that
 * one real attempt, successful or not, _patched stays true and later calls return at once. Init
 * only stores the logger and Summary returns a fixed label, so the module reads no configuration.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BrareVex
{
    /// <summary>
    /// 女猎人激光旋风：把其 SkillDef.baseMaxStock 设为 2，
    /// 并重算所有在场角色的 secondary 技能槽，已在场的角色立刻生效。
    /// </summary>
    internal static class HuntressCycloneBaseStock
    {
        private const string HuntressBodyName = "HuntressBody";
        private const string CycloneSkillNameToken = "HUNTRESS_SECONDARY_ALT_NAME";
        private const int TargetBaseMaxStock = 2;

        /// <summary>
        /// Resolved once at class initialization; when it is null, TryPatch latches immediately
        /// with a warning and never reads the catalog.
        /// </summary>
        private static readonly FieldInfo BaseMaxStockField =
            AccessTools.Field(typeof(SkillDef), "baseMaxStock");

        /// <summary>
        /// Shared with RefreshLiveBodies, which skips every body when this handle could not be
        /// resolved.
        /// </summary>
        private static readonly MethodInfo RecalculateMaxStockMethod =
            AccessTools.Method(typeof(GenericSkill), "RecalculateMaxStock");

        private static ManualLogSource _log;
        private static bool _patched;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // 本模块没有开关，不绑任何配置，避免配置文件里冒出死条目。
        }

        internal static string Summary()
        {
            return " [激光旋风:初始充能层数2层]";
        }

        /// <summary>
        /// 可重试的一次性补丁：直到成功改完（或判定本局不该动，如运行时没装 HuntressBody）
        /// 才锁定；失败只记一次日志，绝不抛出。
        /// </summary>
        internal static void TryPatch()
        {
            if (_patched)
            {
                return;
            }

            if (BaseMaxStockField == null)
            {
                _patched = true;
                Log(LogLevel.Warning, "激光旋风初始层数补丁失败：取不到 SkillDef.baseMaxStock。");
                return;
            }

            try
            {
                if (!BodyCatalog.availability.available)
                {
                    return; // 还没到可用时机，下一帧再试
                }

                GameObject prefab = BodyCatalog.FindBodyPrefab(HuntressBodyName);
                if (prefab == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 HuntressBody，初始层数未修改。");
                    return;
                }

                SkillLocator locator = prefab.GetComponent<SkillLocator>();
                if (locator == null || locator.secondary == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "HuntressBody 上取不到 secondary 技能槽，初始层数未修改。");
                    return;
                }

                SkillFamily family = locator.secondary.skillFamily;
                if (family == null || family.variants == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "女猎人 secondary 技能族为空，初始层数未修改。");
                    return;
                }

                bool patchedAny = false;
                for (int i = 0; i < family.variants.Length; i++)
                {
                    SkillDef def = family.variants[i].skillDef;
                    if (def == null || !IsCyclone(def))
                    {
                        continue;
                    }
                    object before = BaseMaxStockField.GetValue(def);
                    // The int constant is written through reflection, so every variant identified
                    // as the Cyclone gets the same cap.
                    BaseMaxStockField.SetValue(def, TargetBaseMaxStock);
                    patchedAny = true;
                    Log(LogLevel.Info, "激光旋风初始充能层数：" + before + " → " + TargetBaseMaxStock +
                        "（SkillDef " + def.skillNameToken + "）。");
                }

                // Latched before the refresh, so an empty match or a failing refresh still ends
                // all retries.
                _patched = true;

                if (!patchedAny)
                {
                    Log(LogLevel.Warning, "女猎人 secondary 技能族里没匹配到激光旋风 SkillDef，初始层数未修改。");
                    return;
                }

                RefreshLiveBodies();
            }
            catch (Exception ex)
            {
                _patched = true; // 失败也锁定，避免每帧重复报错刷屏
                Log(LogLevel.Warning, "激光旋风初始层数补丁异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>识别激光旋风：token 优先，其次判它的 EntityState。两者都对不上就当没见过。</summary>
        private static bool IsCyclone(SkillDef def)
        {
            if (!string.IsNullOrEmpty(def.skillNameToken) && def.skillNameToken == CycloneSkillNameToken)
            {
                return true;
            }
            try
            {
                string typeName = def.activationState.typeName;
                return !string.IsNullOrEmpty(typeName) &&
                       typeName == "EntityStates.Huntress.HuntressWeapon.ThrowCycloneKickable";
            }
            catch (Exception)
            {
                // An exception while reading the activation state counts as no match.
                return false;
            }
        }

        /// <summary>
        /// 改完定义后，对每个角色身上的 secondary 槽调一次 RecalculateMaxStock 把新值吃进去；
        /// 再把当前层数裁到不超过新上限。
        /// </summary>
        private static void RefreshLiveBodies()
        {
            // Every live body with a secondary slot is refreshed, whatever its character.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.skillLocator == null)
                {
                    continue;
                }
                GenericSkill secondary = body.skillLocator.secondary;
                if (secondary == null || RecalculateMaxStockMethod == null)
                {
                    continue;
                }
                RecalculateMaxStockMethod.Invoke(secondary, null);
                // A body holding 3 charges under a recalculated cap of 2 is trimmed to 2; a
                // negative maxStock is left as it is.
                if (secondary.maxStock >= 0 && secondary.stock > secondary.maxStock)
                {
                    secondary.stock = secondary.maxStock; // 防止层数超过上限
                }
            }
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
