/*
 * Swaps the Maul primary's icon for a charged-slam sprite while a charged slam is available. A
 * postfix on the GenericSkill.icon getter returns the slam sprite for skills whose InstanceID is
 * in Ready, and registers any Maul primary it has not yet seen in Watched. Tick, called by the
 * host, walks Watched, drops entries that are destroyed or no longer the Maul primary, and moves
 * each remaining id into or out of Ready. Because the getter only reads Ready, the icon changes
 * one Tick after availability does. Patch loads the PNG first and installs nothing if the file is
 * missing or cannot be decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace NorneTec
{
    /// <summary>
    /// 主技能图标上显示「蓄力重击可用」：槌还有充能层数（MaulChargeStock 的层数），或 SHIFT 窗口还开着
    /// （ChargedSlamRework.IsSlamWindowOpen）且槌充能关闭（开着时 0 层的那一下会被换成普通挥击）时，
    /// 主技能图标换成重击图标（dll 旁的 chargedSlamIcon.png），
    /// 否则显示原图标。挂 GenericSkill.icon 的 getter；每帧由 Tick 重算各个主技能的可用状态。
    /// </summary>
    public static class ChargedSlamIcon
    {
        private const string Section = "FalseSon";
        private const string IconFileName = "chargedSlamIcon.png";
        // 主技能「被遗弃者之槌」的名称 token。
        private const string SkillToken = "FALSESON_PRIMARY_NAME";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static Sprite _icon;

        // 读过图标的主技能（按 InstanceID），以及其中当前可以放重击的那些。
        private static readonly Dictionary<int, GenericSkill> Watched = new Dictionary<int, GenericSkill>();
        private static readonly HashSet<int> Ready = new HashSet<int>();
        /// <summary>
        /// Kept across calls so Tick reuses one list instead of allocating a new one each frame.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "ChargedSlamIconEnabled", true,
                "蓄力重击可用时（槌还有充能层数，或 SHIFT 窗口还开着），主技能图标是否换成重击图标。");
        }

        public static string Summary()
        {
            return IsEnabled ? " [重击图标:可用时换图标]" : " [重击图标:关]";
        }

        /// <summary>
        /// Null before Init reads as enabled.
        /// </summary>
        private static bool IsEnabled => _enabled == null || _enabled.Value;

        public static void Patch(Harmony harmony)
        {
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "重击图标：按配置关闭。");
                return;
            }
            LoadIcon();
            // Without the sprite there is nothing to swap in, so the getter is left unpatched.
            if (_icon == null) return;

            MethodInfo getter = AccessTools.PropertyGetter(typeof(GenericSkill), "icon");
            if (getter == null)
            {
                Log(LogLevel.Error, "重击图标补丁失败：取不到 GenericSkill.icon。");
                return;
            }
            harmony.Patch(getter, postfix: new HarmonyMethod(AccessTools.Method(typeof(ChargedSlamIcon), nameof(IconPostfix))));
            Log(LogLevel.Info, "补丁已挂载：GenericSkill.icon <- IconPostfix（蓄力重击可用时主技能显示重击图标）");
        }

        private static void LoadIcon()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(ChargedSlamIcon).Assembly.Location);
                string path = Path.Combine(dir, IconFileName);
                if (!File.Exists(path))
                {
                    Log(LogLevel.Warning, "找不到重击图标文件：" + path);
                    return;
                }
                byte[] bytes = File.ReadAllBytes(path);
                // LoadImage replaces this texture's size and contents with those of the decoded
                // PNG.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes))
                {
                    Log(LogLevel.Warning, "重击图标解码失败：" + path);
                    return;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                _icon.name = "texFalseSonChargedSlamIcon";
                Log(LogLevel.Info, "重击图标已加载：" + path + " (" + tex.width + "x" + tex.height + ")");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "加载重击图标异常：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 主技能的图标：可用就换成重击图标；第一次读到的主技能交给 Tick 盯着。
        private static void IconPostfix(GenericSkill __instance, ref Sprite __result)
        {
            try
            {
                if (!IsEnabled || _icon == null || __instance == null) return;
                int id = __instance.GetInstanceID();
                // Ready ids get the slam sprite straight away; all other skills keep the getter's
                // own result.
                if (Ready.Contains(id))
                {
                    __result = _icon;
                    return;
                }
                // Registering from the getter means only skills whose icon is actually read get
                // watched, so Tick has nothing to do until this has run at least once.
                if (!Watched.ContainsKey(id) && IsMaulPrimary(__instance)) Watched[id] = __instance;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "重击图标异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>每帧重算：槌还有层数，或 SHIFT 窗口开着且槌充能关闭，就算可用。</summary>
        public static void Tick()
        {
            if (!IsEnabled || Watched.Count == 0) return;
            try
            {
                Scratch.Clear();
                // Looping over a copy of the keys lets the loop remove entries from Watched
                // without breaking the enumeration.
                Scratch.AddRange(Watched.Keys);
                foreach (int id in Scratch)
                {
                    GenericSkill skill = Watched[id];
                    // 已销毁，或已经不是槌了：不再盯着。
                    if (skill == null || !IsMaulPrimary(skill))
                    {
                        Watched.Remove(id);
                        Ready.Remove(id);
                        continue;
                    }
                    // Example: stock 0 with MaulChargeStock disabled and the slam window open
                    // counts as ready; stock 0 with MaulChargeStock enabled never does, whatever
                    // the window.
                    if (skill.stock > 0 || (!MaulChargeStock.Enabled() && ChargedSlamRework.IsSlamWindowOpen(skill.characterBody))) Ready.Add(id);
                    else Ready.Remove(id);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "重击图标（每帧刷新）异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool IsMaulPrimary(GenericSkill skill)
        {
            CharacterBody body = skill.characterBody;
            // ReferenceEquals ties the check to the exact primary slot, so the Maul def sitting in
            // another slot is not treated as the primary.
            return body != null && body.skillLocator != null && ReferenceEquals(body.skillLocator.primary, skill)
                && skill.skillDef != null && string.Equals(skill.skillDef.skillNameToken, SkillToken, StringComparison.Ordinal);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
