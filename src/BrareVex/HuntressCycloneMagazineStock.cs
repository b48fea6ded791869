/*
 * TryPatch is a retryable one-shot: it returns early while BodyCatalog is unavailable. Its first
 * real attempt walks the Huntress prefab's secondary skill family and writes the multiplier into
 * each variant that IsCyclone accepts. It latches _patched whether anything matched, nothing
 * matched, or an exception occurred. The field and RecalculateMaxStock are resolved once into
 * static reflection handles, which the patch step and the live refresh share. The refresh here
 * only recalculates each slot and leaves current stock as it is.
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
    /// 女猎人激光旋风：用反射把其 SkillDef.bonusStockMultiplier 设为 1，
    /// 即「备用弹夹」每件只给 1 层充能；改完后重算在场角色的 secondary 技能槽。
    /// </summary>
    internal static class HuntressCycloneMagazineStock
    {
        private const string HuntressBodyName = "HuntressBody";
        private const string CycloneSkillNameToken = "HUNTRESS_SECONDARY_ALT_NAME";
        private const int TargetBonusStockMultiplier = 1;

        /// <summary>
        /// Resolved at class initialization; a null handle ends TryPatch at once, latched, with a
        /// warning.
        /// </summary>
        private static readonly FieldInfo BonusStockMultiplierField =
            AccessTools.Field(typeof(SkillDef), "bonusStockMultiplier");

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
            return " [激光旋风:备用弹夹每层只给1层充能]";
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

            if (BonusStockMultiplierField == null)
            {
                _patched = true;
                Log(LogLevel.Warning, "激光旋风备用弹夹补丁失败：取不到 SkillDef.bonusStockMultiplier。");
                return;
            }

            try
            {
                if (!BodyCatalog.availability.available)
                {
                    return; // 还没到可用时机，下一帧再试
                }

                GameObject prefab = BodyCatalog.FindBodyPrefab(HuntressBodyName);
                // A missing prefab, slot or family is treated as final for the session and
                // latches.
                if (prefab == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 HuntressBody，备用弹夹层数未修改。");
                    return;
                }

                SkillLocator locator = prefab.GetComponent<SkillLocator>();
                if (locator == null || locator.secondary == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "HuntressBody 上取不到 secondary 技能槽，备用弹夹层数未修改。");
                    return;
                }

                SkillFamily family = locator.secondary.skillFamily;
                if (family == null || family.variants == null)
                {
                    _patched = true;
                    Log(LogLevel.Warning, "女猎人 secondary 技能族为空，备用弹夹层数未修改。");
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
                    object before = BonusStockMultiplierField.GetValue(def);
                    // The old value is read only for the log line, and each matching variant gets
                    // 1.
                    BonusStockMultiplierField.SetValue(def, TargetBonusStockMultiplier);
                    patchedAny = true;
                    Log(LogLevel.Info, "激光旋风备用弹夹加成：" + before + " → " + TargetBonusStockMultiplier +
                        " 层/物品（SkillDef " + def.skillNameToken + "）。");
                }

                // Latched before the refresh, so neither an empty match nor a refresh failure
                // leads to another attempt.
                _patched = true;

                if (!patchedAny)
                {
                    Log(LogLevel.Warning, "女猎人 secondary 技能族里没匹配到激光旋风 SkillDef，备用弹夹层数未修改。");
                    return;
                }

                RefreshLiveBodies();
            }
            catch (Exception ex)
            {
                _patched = true; // 失败也锁定，避免每帧重复报错刷屏
                Log(LogLevel.Warning, "激光旋风备用弹夹补丁异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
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
        /// 用 GenericSkill 的 RecalculateMaxStock 把新倍率刷进已在场角色的技能槽。
        /// </summary>
        private static void RefreshLiveBodies()
        {
            // Every live body with a secondary slot is recalculated, whatever its character.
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
                // An exception from this call reaches TryPatch's catch, and by then _patched is
                // already set.
                RecalculateMaxStockMethod.Invoke(secondary, null);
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
