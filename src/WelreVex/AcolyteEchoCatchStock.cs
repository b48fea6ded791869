/*
 * A Harmony postfix on BladeDash.OnEnter gives the primary skill one stock when the dashing
 * Acolyte body is in Echo form and has effective authority, and never goes past maxStock. The form
 * type, its isEchoForm property and EntityState.characterBody are resolved by reflection; if any
 * of them or the OnEnter method is missing, Patch logs an error and installs nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace WelreVex
{
    /// <summary>
    /// 魂灵回响：进入 BladeDash（Postfix）时，主要技能补回 1 层（不超过上限）。
    /// - 必须在形态（AcolyteFormController.isEchoForm）= Echo 时才生效。
    /// - 不超最大层数：主技能已满则不补充。
    /// - body.hasEffectiveAuthority 才执行，避免客户端重复加层。
    /// </summary>
    internal static class AcolyteEchoCatchStock
    {
        /// <summary>
        /// Gives the postfix access to the state's body, because __instance arrives only as object.
        /// </summary>
        private static readonly PropertyInfo CharacterBodyProperty =
            AccessTools.Property(typeof(EntityStates.EntityState), "characterBody");

        private const string BladeDashTypeName = "EntityStates.Acolyte.BladeDash";
        private const string FormControllerTypeName = "RoR2.AcolyteFormController";

        private static readonly Type FormControllerType = AccessTools.TypeByName(FormControllerTypeName);
        private static readonly PropertyInfo IsEchoProperty =
            FormControllerType != null ? AccessTools.Property(FormControllerType, "isEchoForm") : null;

        private static ManualLogSource _log;
        /// <summary>
        /// LogOnce shares this one flag, so whichever happens first, the full-stock message or an
        /// exception, is the only one logged.
        /// </summary>
        private static bool _logged;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
        }

        internal static string Summary()
        {
            return " [魂灵回响:手动跟进辅助技能时主要技能+1层(不超上限)]";
        }

        internal static void Patch(Harmony harmony)
        {
            // All three reflected members must resolve. The postfix and IsEcho use them, and the
            // postfix does not check CharacterBodyProperty for null.
            if (FormControllerType == null || CharacterBodyProperty == null || IsEchoProperty == null)
            {
                Log(LogLevel.Error, "回响跟进补层补丁失败：取不到 AcolyteFormController / isEchoForm / characterBody。");
                return;
            }

            Type blade = AccessTools.TypeByName(BladeDashTypeName);
            MethodInfo bladeOnEnter = blade != null ? AccessTools.Method(blade, "OnEnter") : null;
            if (bladeOnEnter == null)
            {
                Log(LogLevel.Error, "回响跟进补层补丁失败：取不到 BladeDash.OnEnter。");
                return;
            }

            // A postfix runs after the original OnEnter, so the stock is added after the dash
            // state has set itself up.
            harmony.Patch(bladeOnEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AcolyteEchoCatchStock), nameof(OnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：BladeDash.OnEnter <- OnEnterPostfix"
                + "（含 JavelinDash 继承；回响形态手动跟进时主要技能 +1 层，不超上限）。");
        }

        private static void OnEnterPostfix(object __instance)
        {
            try
            {
                // If __instance is not an EntityState, GetValue throws, and the catch below
                // handles it.
                CharacterBody body = CharacterBodyProperty.GetValue(__instance) as CharacterBody;
                // Only the side with effective authority adds the stock, so the stock is not added
                // a second time elsewhere.
                if (body == null || !body.hasEffectiveAuthority) return;
                if (!IsEcho(body)) return;

                GenericSkill primary = body.skillLocator != null ? body.skillLocator.primary : null;
                if (primary == null) return;

                int before = primary.stock;
                int max = primary.maxStock;
                // For example, with 2 of 2 stocks nothing is added; with 1 of 2, AddOneStock
                // raises it to 2.
                if (before >= max)
                {
                    LogOnce(LogLevel.Info, "回响跟进补层：主要技能已满（"
                        + before.ToString() + "/" + max.ToString() + "），不补充。");
                    return;
                }
                primary.AddOneStock();
                // Unlike the full-stock message, this one is logged every time a stock is added.
                Log(LogLevel.Info, "回响跟进补层：主要技能 " + before.ToString() + " -> "
                    + primary.stock.ToString() + "（上限 " + max.ToString() + "，body=" + body.name + "）。");
            }
            catch (Exception e)
            {
                LogOnce(LogLevel.Warning, "回响跟进补层异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static bool IsEcho(CharacterBody body)
        {
            // Callers pass a body that has already been checked for null.
            if (FormControllerType == null || IsEchoProperty == null) return false;
            Component formComp = body.GetComponent(FormControllerType);
            if (formComp == null) return false;
            object value = IsEchoProperty.GetValue(formComp, null);
            return value is bool && (bool)value;
        }

        private static void LogOnce(LogLevel level, string message)
        {
            if (_logged) return;
            _logged = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
