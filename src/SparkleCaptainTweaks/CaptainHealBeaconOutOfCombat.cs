/*
 * Refreshes the out-of-combat and out-of-danger state of player bodies standing in the Captain's
 * healing zone each time that zone heals. Patch attaches two Harmony postfixes. The OnEnter
 * postfix tags the zone object with a CaptainHealZoneMarker. The HealOccupants postfix acts only
 * on wards that carry that tag, so OnEnter must have run for a ward before its heals are affected.
 * Private game members are reached through reflection handles resolved once; Patch refuses to
 * attach when the zone field or either stopwatch field is missing, and the other handles are
 * checked where they are used.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.CaptainSupplyDrop;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SparkleCaptainTweaks
{
    /// <summary>隊長 R「信標：治療」：信標每跳治療後，把結界範圍內玩家的脫離戰鬥/脫離危險狀態刷新為成立。
    /// 在 HealZoneMainState.OnEnter Postfix 取得實際的結界實例並掛上標記，
    /// 再於 HealingWard.HealOccupants Postfix 中用實例欄位 radius/teamFilter 找出範圍內的玩家，
    /// 設定兩個計時器並強制 outOfCombat/outOfDanger=true。</summary>
    internal static class CaptainHealBeaconOutOfCombat
    {
        private const string Section = "Beacon.治疗信标";
        /// <summary>
        /// Refresh writes these values straight into the body's stopwatches, so each heal leaves
        /// the combat stopwatch at 5 and the danger stopwatch at 7.
        /// </summary>
        private const float OutOfCombatThreshold = 5f;
        private const float OutOfDangerThreshold = 7f;
        /// <summary>
        /// These are the masks passed to SetDirtyBit after each flag setter: 1 &lt;&lt; 2 is 4 for
        /// out-of-combat, and 1 &lt;&lt; 3 is 8 for out-of-danger.
        /// </summary>
        private const uint OutOfCombatDirtyBit = 1u << 2;
        private const uint OutOfDangerDirtyBit = 1u << 3;
        /// <summary>
        /// Caps the success messages from HealOccupantsPostfix at the first 10 heals that refresh
        /// at least one player.
        /// </summary>
        private const int DiagnosticCount = 10;

        /// <summary>
        /// These handles are resolved once when the type initialises; AccessTools yields null when
        /// a member is not found, which Patch and the postfixes test before use.
        /// </summary>
        private static readonly FieldInfo _zoneInstanceField =
            AccessTools.Field(typeof(HealZoneMainState), "healZoneInstance");
        private static readonly FieldInfo _teamFilterField =
            AccessTools.Field(typeof(HealingWard), "teamFilter");
        private static readonly FieldInfo _radiusField =
            AccessTools.Field(typeof(HealingWard), "radius");
        private static readonly FieldInfo _combatStopwatchField =
            AccessTools.Field(typeof(CharacterBody), "outOfCombatStopwatch");
        private static readonly FieldInfo _dangerStopwatchField =
            AccessTools.Field(typeof(CharacterBody), "outOfDangerStopwatch");
        /// <summary>
        /// The property setters are fetched as methods so that non-public setters can be called;
        /// SetFlag skips a null one.
        /// </summary>
        private static readonly MethodInfo _setOutOfCombat =
            AccessTools.Method(typeof(CharacterBody), "set_outOfCombat", new[] { typeof(bool) });
        private static readonly MethodInfo _setOutOfDanger =
            AccessTools.Method(typeof(CharacterBody), "set_outOfDanger", new[] { typeof(bool) });
        private static readonly MethodInfo _setDirtyBit =
            AccessTools.Method(typeof(NetworkBehaviour), "SetDirtyBit", new[] { typeof(uint) });

        private static ManualLogSource _log;

        // 遺留配置鍵：仍然綁定，但其值已不影響行為。
        private static ConfigEntry<bool> _legacyEnabled;
        private static ConfigEntry<float> _legacyPercent;

        /// <summary>
        /// Counts the refresh messages logged and is never reset, so these messages stop for the
        /// rest of the session once it reaches DiagnosticCount.
        /// </summary>
        private static int _refreshLogCount;
        /// <summary>
        /// Set on the first exception in HealOccupantsPostfix, so later failures, which could recur
        /// on every heal, stay silent.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// Must run before Patch, because Patch reads both legacy entries for its log line and Log
        /// drops messages while _log is null.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _legacyEnabled = config.Bind(Section, "OverflowToBarrierEnabled", true,
                "遗留配置键：信标治疗现在改为每次治疗刷新玩家的「脱离危险」状态，本键已无效。");
            _legacyPercent = config.Bind(Section, "OverflowToBarrierPercent", 100f,
                "遗留配置键：信标治疗现在改为每次治疗刷新玩家的「脱离危险」状态，本键已无效。");
        }

        internal static string Summary() => " [信标治疗:每次治疗刷新脱离危险]";

        /// <summary>
        /// Checks the handles the postfixes cannot work without and returns without patching
        /// anything if one is missing, so a failed lookup logs an error instead of throwing; the
        /// teamFilter and radius handles are instead tested inside the postfix on each call.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (_zoneInstanceField == null)
            { Log(LogLevel.Error, "信标治疗补丁失败：取不到 HealZoneMainState.healZoneInstance。"); return; }
            if (_combatStopwatchField == null || _dangerStopwatchField == null)
            { Log(LogLevel.Error, "信标治疗补丁失败：取不到 CharacterBody 的脱离战斗/危险计时器。"); return; }

            MethodInfo onEnter = AccessTools.Method(typeof(HealZoneMainState), "OnEnter");
            MethodInfo healOccupants = AccessTools.Method(typeof(HealingWard), "HealOccupants");
            if (onEnter == null || healOccupants == null)
            { Log(LogLevel.Error, "信标治疗补丁失败：取不到 OnEnter 或 HealOccupants。"); return; }

            harmony.Patch(onEnter, postfix: new HarmonyMethod(AccessTools.Method(
                typeof(CaptainHealBeaconOutOfCombat), nameof(HealZoneOnEnterPostfix))));
            harmony.Patch(healOccupants, postfix: new HarmonyMethod(AccessTools.Method(
                typeof(CaptainHealBeaconOutOfCombat), nameof(HealOccupantsPostfix))));
            Log(LogLevel.Message, "补丁已挂载：HealZoneMainState.OnEnter（标记治疗结界） + HealingWard.HealOccupants"
                + "（每次治疗刷新范围内玩家的 outOfDanger）；遗留配置 "
                + (_legacyEnabled != null && _legacyEnabled.Value) + " / "
                + (_legacyPercent != null ? _legacyPercent.Value : 100f) + "% 已忽略。");
        }

        // Harmony Postfix：OnEnter 之后读取 healZoneInstance，给治疗结界挂上标记。
        public static void HealZoneOnEnterPostfix(HealZoneMainState __instance)
        {
            try
            {
                if (__instance == null || _zoneInstanceField == null) return;
                // The as cast gives null when the field holds no GameObject, and that ends the
                // postfix quietly.
                GameObject obj = _zoneInstanceField.GetValue(__instance) as GameObject;
                if (obj == null) return;
                // The marker is added at most once per zone object, so repeated OnEnter calls on
                // the same object do not stack components.
                if (obj.GetComponent<CaptainHealZoneMarker>() == null)
                    obj.AddComponent<CaptainHealZoneMarker>();
            }
            catch (Exception e)
            { Log(LogLevel.Warning, "信标治疗：给结界打标记时异常（已忽略）—— " + e.GetType().Name + " " + e.Message); }
        }

        // Harmony Postfix：HealingWard.HealOccupants() 执行游戏原本的治疗；
        // 本补丁只在每次治疗后刷新范围内玩家的脱离战斗/脱离危险状态。
        public static void HealOccupantsPostfix(HealingWard __instance)
        {
            try
            {
                // Only the server changes the flags; clients receive them through the dirty bits
                // set in SetFlag.
                if (__instance == null || !NetworkServer.active) return;
                // Wards without the marker are not the Captain's healing zone and are left
                // untouched.
                if (__instance.GetComponent<CaptainHealZoneMarker>() == null) return;

                TeamFilter teamFilter = _teamFilterField != null
                    ? _teamFilterField.GetValue(__instance) as TeamFilter : null;
                if (teamFilter == null) return;

                // If the radius cannot be read it falls back to 0, so only a member standing
                // exactly at the centre would pass the distance test.
                float radius = _radiusField != null
                    ? Convert.ToSingle(_radiusField.GetValue(__instance)) : 0f;
                // Squared distances avoid a square root. With radius 10, sqrRadius is 100: a
                // player 8 units away (64) is refreshed and one 11 units away (121) is skipped,
                // while a member exactly on the edge counts as inside.
                float sqrRadius = radius * radius;
                Vector3 center = __instance.transform.position;

                // Only members of the ward's own team are scanned, so bodies on other teams are
                // never refreshed.
                ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(teamFilter.teamIndex);
                if (members == null) return;

                int refreshed = 0;
                for (int i = 0; i < members.Count; i++)
                {
                    TeamComponent teamComponent = members[i];
                    if (teamComponent == null) continue;
                    if ((teamComponent.transform.position - center).sqrMagnitude > sqrRadius) continue;

                    CharacterBody body = teamComponent.GetComponent<CharacterBody>();
                    // Bodies without player control are skipped even when they are in range and on
                    // the team.
                    if (body == null || !body.isPlayerControlled) continue;
                    if (!Refresh(body)) continue;
                    refreshed++;
                }

                // Logs only heals that refreshed someone, and only until the counter reaches
                // DiagnosticCount.
                if (refreshed > 0 && _refreshLogCount < DiagnosticCount)
                {
                    _refreshLogCount++;
                    Log(LogLevel.Message, "信标治疗 #" + _refreshLogCount + "：结界内刷新 " + refreshed
                        + " 名玩家的「脱离危险」状态。");
                }
            }
            catch (Exception e)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log(LogLevel.Error, "信标治疗：刷新脱离危险时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Uses the stopwatch handles without a null check because Patch does not attach the
        /// postfix when either is missing; it always reports true, so every in-range player is
        /// counted.
        /// </summary>
        private static bool Refresh(CharacterBody body)
        {
            _combatStopwatchField.SetValue(body, OutOfCombatThreshold);
            _dangerStopwatchField.SetValue(body, OutOfDangerThreshold);
            SetFlag(body, _setOutOfCombat, OutOfCombatDirtyBit);
            SetFlag(body, _setOutOfDanger, OutOfDangerDirtyBit);
            return true;
        }

        /// <summary>
        /// Invokes the setter with true and then marks the given dirty bit; the dirty bit is still
        /// set when the setter could not be found.
        /// </summary>
        private static void SetFlag(CharacterBody body, MethodInfo setter, uint dirtyBit)
        {
            if (setter != null) setter.Invoke(body, new object[] { true });
            // 设置对应的脏位，让该标志同步到客户端。
            if (_setDirtyBit != null) _setDirtyBit.Invoke(body, new object[] { dirtyBit });
        }

        /// <summary>
        /// Silently drops messages until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }

    /// <summary>掛在治療結界 GameObject 上的純粹標記元件；用來在 HealingWard.HealOccupants 中
    /// 判定「這顆 HealingWard 屬於隊長治療信標」。</summary>
    internal class CaptainHealZoneMarker : MonoBehaviour
    {
    }
}
