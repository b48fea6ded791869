/*
 * Makes the Engineer's walker-turret skill place a set of turrets per cast on the host. A global
 * summon hook recognises each walker turret, works out which master owns it, and records it both
 * by turret instance and by owner. When a player's cast produces a turret, the same summon is
 * copied field by field and performed again until the owner's list reaches
 * EngineerLysateCell.TargetCount, after optionally killing that owner's earlier turrets. Tick,
 * called from the host loop, rewrites the skill's stock and recharge, drops stale records,
 * re-performs the last cast when a holder of the item has fewer live turrets than the target, and
 * kills the oldest turrets above the cap. The _recursing and _suppressKillOld flags stop the
 * copied summons from re-entering the fill step or clearing the set they belong to.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ObraRen
{
    /// <summary>
    /// 「移动炮台」数量：技能只有一层、但一次放出来两个。
    ///
    /// 做法：给召唤加一次后处理——玩家放出一个炮台之后，若他名下的炮台还不足目标台数，
    /// 就克隆同一次召唤再补。
    ///
    ///   · 只对“玩家自己放的”炮台算：召唤物放的炮台不算、不补。
    ///   · 主人优先按召唤者身体的 master 认，其次是召唤报告里的 leader，再次是 AIOwnership.ownerMaster；另外记下这台炮台是谁召唤的。
    ///   · 补召的那几台不再扣层。
    /// </summary>
    internal static class EngineerTurretPair
    {
        /// <summary>
        /// Unity appends "(Clone)" to spawned instance names, so these name constants are matched
        /// with StartsWith rather than equality.
        /// </summary>
        private const string TurretBodyName = "EngiWalkerTurretBody";
        private const string TurretMasterName = "EngiWalkerTurretMaster";
        /// <summary>
        /// FindTurretSkill matches this both as an exact skillName and as a substring of the asset
        /// name.
        /// </summary>
        private const string TurretSkillName = "PlaceWalkerTurret";
        private const string TurretDescriptionToken = "ENGI_SPECIAL_ALT1_DESCRIPTION";
        /// <summary>
        /// Used only when RechargeInterval is read before Init has bound the config entry.
        /// </summary>
        private const float VanillaRecharge = 30f;

        /// <summary>基础台数。</summary>
        internal const int BaseCount = 2;

        /// <summary>
        /// Stays null until Init runs; Log drops messages while it is null.
        /// </summary>
        private static ManualLogSource _log;

        // ---------- 配置 ----------
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<float> _recharge;
        private static ConfigEntry<bool> _killOld;

        // ---------- 反射 ----------
        private static readonly FieldInfo _reportSummon = AccessTools.Field(typeof(MasterSummon.MasterSummonReport), "masterSummon");
        private static readonly FieldInfo _reportSummonMaster = AccessTools.Field(typeof(MasterSummon.MasterSummonReport), "summonMasterInstance");
        private static readonly FieldInfo _reportSummonBody = AccessTools.Field(typeof(MasterSummon.MasterSummonReport), "summonBodyInstance");
        private static readonly FieldInfo _reportLeader = AccessTools.Field(typeof(MasterSummon.MasterSummonReport), "leaderMasterInstance");
        private static readonly FieldInfo _summonerBodyField = AccessTools.Field(typeof(MasterSummon), "summonerBodyObject");
        /// <summary>
        /// Resolved by name in Init; when either stays null, OwnerOf returns null and ownership
        /// relies on the other two sources.
        /// </summary>
        private static Type _aiOwnershipType;
        private static FieldInfo _aiOwnerMasterField;

        // 当前台炮台 instanceId → {炮台身体, 召唤它的身体}。
        private static readonly Dictionary<int, Claim> _claims = new Dictionary<int, Claim>();

        // 「谁名下有哪些炮台」——以 master 的实例号当键，不拿 CharacterMaster 本身当键。
        private static readonly Dictionary<int, List<CharacterBody>> _byOwner = new Dictionary<int, List<CharacterBody>>();
        /// <summary>
        /// Lets EnforceCap turn an integer key back into a master for TargetCount; filled only by
        /// Register and only for a non-null owner.
        /// </summary>
        private static readonly Dictionary<int, CharacterMaster> _ownerByKey = new Dictionary<int, CharacterMaster>();
        /// <summary>
        /// Counts down in PruneClaims; it starts at 0, so the first Tick prunes at once and later
        /// ones every 5 seconds.
        /// </summary>
        private static float _pruneTimer;

        // 最近一次召唤（用于“溶菌电池提升台数后”补齐），只在主机侧有效。
        private static MasterSummon _lastSummon;
        /// <summary>
        /// Owner of _lastSummon; when this is null, FillMissingForLysateCell does nothing.
        /// </summary>
        private static CharacterMaster _lastOwner;
        /// <summary>
        /// Throttles FillMissingForLysateCell to one attempt every 0.5 seconds.
        /// </summary>
        private static float _autoFillTimer;

        // 正在用「上一次召唤」补缺口的那一次召唤里，不要再顺手把它清掉一遍。
        private static bool _suppressKillOld;

        // 技能定义（找不到就一直试）
        private static RoR2.Skills.SkillDef _skillDef;

        /// <summary>
        /// One-shot flags, so each of these messages is written at most once per session.
        /// </summary>
        private static bool _stockLogged;
        private static bool _rechargeLogged;
        private static bool _spawnLogged;
        private static bool _errorLogged;
        private static bool _foreignLogged;
        private static bool _recursing; // 重入保护：补召本身也会触发召唤事件

        // ------------------------------------------------------------------
        // 入口
        // ------------------------------------------------------------------
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            const string section = "特殊技能.移动炮台.数量";
            _enabled = config.Bind(section, "PairTurrets", true, "是否让「移动炮台」成对生成：技能只有一层，但一次放出来两个（分别挂左右肩）。");
            _maxStock = config.Bind(section, "MaxStock", 1, "移动炮台技能最多能攒几层：原版是 2，改成 1 就是「放一次就用完」。");
            _recharge = config.Bind(section, "RechargeInterval", 60f, "移动炮台技能每层的充能时间（秒）：原版是 30 秒。");
            _killOld = config.Bind(section, "KillOldOnRecast", true, "重放时是否先让上一次那两个炮台死亡（只杀同一个工程师名下的）。");

            // 类型解析失败只会让「认主」少一条退路——不致命。
            try
            {
                // A failure here is caught and logged, so Init still goes on to subscribe the
                // summon hook below.
                _aiOwnershipType = AccessTools.TypeByName("RoR2.CharacterAI.AIOwnership");
                if (_aiOwnershipType != null)
                    _aiOwnerMasterField = AccessTools.Field(_aiOwnershipType, "ownerMaster");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "移动炮台数量：取 AIOwnership 失败（只影响认主精度）—— " + e.GetType().Name + " " + e.Message);
            }

            // 全局召唤钩子：所有召唤都会经过它；这台炮台是不是“玩家自己召唤的”由 OnServerMasterSummon 里判别。
            MasterSummon.onServerMasterSummonGlobal += OnServerMasterSummon;
        }

        /// <summary>
        /// Returns an empty string when disabled, so callers can append it unconditionally; with
        /// the defaults it yields " [移动炮台:成对 上限1层 冷却60s 重放清旧]", since "0.#" prints 60f as "60".
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled) return "";
            return " [移动炮台:成对 上限" + MaxStock + "层 冷却" + RechargeInterval.ToString("0.#") + "s" + (KillOld ? " 重放清旧" : "") + "]";
        }

        // ---------- 配置读取 ----------
        private static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Before Init, Enabled and KillOld read as true; MaxStock is clamped to at least 1, so a
        /// configured 0 or -3 becomes 1, and RechargeInterval is clamped to at least 0.
        /// </summary>
        private static int MaxStock { get { return _maxStock == null ? 1 : Mathf.Max(1, _maxStock.Value); } }
        private static float RechargeInterval { get { return _recharge == null ? VanillaRecharge : Mathf.Max(0f, _recharge.Value); } }
        private static bool KillOld { get { return _killOld == null || _killOld.Value; } }

        // ------------------------------------------------------------------
        // Update（主机循环里调用）：调技能的层数/冷却、清理失效记录、溶菌电池补齐
        // ------------------------------------------------------------------
        internal static void Tick()
        {
            if (!Enabled) return;
            try
            {
                // EnforceCap runs last so turrets spawned by FillMissingForLysateCell in the same
                // tick are already registered when the cap is checked.
                ApplySkillValues();
                PruneClaims(Time.deltaTime);
                FillMissingForLysateCell();
                EnforceCap();
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed silently and the
                // next tick simply runs again.
                LogOnce(ref _errorLogged, LogLevel.Warning, "移动炮台数量：异常（已忽略本帧）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        // 炮台身体被销毁后 Unity 的 == 判空为真，据此把僵尸记录清掉（5 秒扫一次）。
        private static void PruneClaims(float delta)
        {
            _pruneTimer -= delta;
            if (_pruneTimer > 0f) return;
            _pruneTimer = 5f;

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, Claim> kv in _claims)
                if (kv.Value == null || kv.Value.turret == null) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) _claims.Remove(dead[i]);
        }

        private static void ApplySkillValues()
        {
            // The catalog may not hold the skill yet, so lookup is retried every tick until it
            // succeeds and is then cached.
            if (_skillDef == null)
            {
                _skillDef = FindTurretSkill();
                if (_skillDef == null) return;
            }

            bool changed = false;

            int wantStock = MaxStock;
            // Values are compared before writing so RecalculateEngineers runs only when something
            // actually changed, not every frame.
            if (_skillDef.baseMaxStock != wantStock)
            {
                int before = _skillDef.baseMaxStock;
                _skillDef.baseMaxStock = wantStock;
                changed = true;
                if (!_stockLogged)
                {
                    _stockLogged = true;
                    Log(LogLevel.Info, "移动炮台：" + TurretSkillName + " 的层数上限 " + before + " → " + wantStock + "。");
                }
            }

            float wantRecharge = RechargeInterval;
            // A 0.01 tolerance keeps float rounding from counting as a change; vanilla 30 against
            // the default 60 differs and is rewritten once.
            if (Mathf.Abs(_skillDef.baseRechargeInterval - wantRecharge) > 0.01f)
            {
                float before = _skillDef.baseRechargeInterval;
                _skillDef.baseRechargeInterval = wantRecharge;
                changed = true;
                if (!_rechargeLogged)
                {
                    _rechargeLogged = true;
                    Log(LogLevel.Info, "移动炮台：" + TurretSkillName + " 的冷却 " + before.ToString("0.#") + "s → " + wantRecharge.ToString("0.#") + "s。");
                }
            }

            // Bodies already in play keep their old stock and cooldown until their special skill
            // recalculates.
            if (changed) RecalculateEngineers();
        }

        // 按技能名、内部名或描述 token 找。找不到就返回 null，下一帧再试。
        private static RoR2.Skills.SkillDef FindTurretSkill()
        {
            var all = RoR2.Skills.SkillCatalog.allSkillDefs;
            if (all == null) return null;
            foreach (var d in all)
            {
                if (d == null) continue;
                string name = d.name;
                // Any one of the three matches is enough, and the first matching SkillDef in
                // catalog order is returned.
                if (string.Equals(d.skillName, TurretSkillName, StringComparison.Ordinal)
                    || (name != null && name.IndexOf(TurretSkillName, StringComparison.Ordinal) >= 0)
                    || string.Equals(d.skillDescriptionToken, TurretDescriptionToken, StringComparison.Ordinal))
                    return d;
            }
            return null;
        }

        // 层数/冷却改了之后，让在场所有身体的特殊技能重算一遍。
        private static void RecalculateEngineers()
        {
            // Walks every live body rather than only Engineers; any body with a special slot gets
            // RecalculateValues.
            IList<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody b = all[i];
                if (b == null || b.skillLocator == null) continue;
                GenericSkill sk = b.skillLocator.special;
                if (sk != null) sk.RecalculateValues();
            }
        }

        // ------------------------------------------------------------------
        // 召唤后处理：核心判定 + 补召
        // ------------------------------------------------------------------
        private static void OnServerMasterSummon(MasterSummon.MasterSummonReport report)
        {
            if (!Enabled) return;
            CharacterMaster owner = null;
            try
            {
                // The report fields are read through reflection; a missing field yields null,
                // which skips the bookkeeping block and later the fill.
                CharacterBody summoned = _reportSummonBody != null ? _reportSummonBody.GetValue(report) as CharacterBody : null;
                MasterSummon summon = _reportSummon != null ? _reportSummon.GetValue(report) as MasterSummon : null;
                CharacterMaster summonedMaster = _reportSummonMaster != null ? _reportSummonMaster.GetValue(report) as CharacterMaster : null;

                // ---------- 先记账 ----------
                // 是移动炮台：先关掉光束，再认主、记账。
                if (summoned != null && IsWalkerTurret(summoned))
                {
                    EngineerShoulderHarpoons.DisableBeamNow(summoned);

                    CharacterBody summonerBody = SummonerBodyOf(summon);
                    owner = summonerBody != null ? summonerBody.master : null;
                    if (owner == null) owner = _reportLeader != null ? _reportLeader.GetValue(report) as CharacterMaster : null;
                    if (owner == null) owner = OwnerOf(summonedMaster);

                    // Recorded before the foreign check, so IsForeignTurret and PlayerOwnerOf can
                    // answer for foreign turrets as well.
                    Remember(summoned, summonerBody);

                    // 召唤者本身不是玩家（比如别的召唤物）：按原版处理
                    if (IsForeign(owner))
                    {
                        // owner is non-null here because IsForeign(null) is false; a turret with
                        // no resolved owner is treated as a player's and registered under key 0.
                        LogOnce(ref _foreignLogged, LogLevel.Info, "移动炮台数量：这台炮台是召唤物（" + owner.name + "）自己放的，按原版处理（不补第二个、不计入上限）。");
                        return;
                    }
                    Register(owner, summoned);
                }

                // ---------- 可能需要补召 ----------
                if (_recursing) return;
                // This overload also accepts a match on the master name, so a turret whose body
                // was not in the report can still trigger the fill.
                if (!IsWalkerTurret(report, summoned)) return;
                if (summon == null) return;

                // A copy is stored rather than the original reference, so FillMissingForLysateCell
                // can later re-perform the same parameters.
                _lastSummon = Clone(summon);
                _lastOwner = owner;

                int killed = 0;
                // Old turrets go first so the fill counts only the new one: with two old turrets
                // and a recast, the list holds 3, killing leaves 1, and with target 2 one copy is
                // performed.
                if (KillOld && !_suppressKillOld) killed = KillOldTurrets(owner, summoned);

                _recursing = true;
                try
                {
                    int target = EngineerLysateCell.TargetCount(owner);
                    // count is read once and then incremented per copy rather than re-read; each
                    // Perform registers one more turret through the re-entrant call, and no copy
                    // is made when the list already meets the target.
                    for (int count = ListFor(KeyFor(owner)).Count; count < target; count++) Clone(summon).Perform();
                }
                finally
                {
                    _recursing = false;
                }

                if (!_spawnLogged)
                {
                    _spawnLogged = true;
                    // Recomputed here only for the log message; it is not the number actually
                    // spawned.
                    int target = EngineerLysateCell.TargetCount(owner);
                    Log(LogLevel.Info, "移动炮台数量：一次放置已补到 " + target + " 台（主人 " + (owner != null ? owner.name : "未知") + (KillOld && !_suppressKillOld ? "，清掉旧炮台 " + killed + " 个" : "") + "）。");
                }
                else if (KillOld && !_suppressKillOld)
                {
                    Log(LogLevel.Debug, "移动炮台数量：重放清掉旧炮台 " + killed + " 个。");
                }
            }
            catch (Exception e)
            {
                LogOnce(ref _errorLogged, LogLevel.Warning, "移动炮台数量：处理召唤事件时异常（已忽略）—— " + e.GetType().Name + " " + e.Message);
            }
        }

        private static CharacterBody SummonerBodyOf(MasterSummon summon)
        {
            // summonerBodyObject holds a GameObject, so the body is fetched as its CharacterBody
            // component.
            if (summon == null || _summonerBodyField == null) return null;
            GameObject go = _summonerBodyField.GetValue(summon) as GameObject;
            return go != null ? go.GetComponent<CharacterBody>() : null;
        }

        // 记下：这台炮台是谁召唤的（身体）。
        private static void Remember(CharacterBody turret, CharacterBody summoner)
        {
            if (turret == null) return;
            // Keyed by the turret's instance ID, so a second report for the same turret overwrites
            // its claim.
            _claims[turret.GetInstanceID()] = new Claim { turret = turret, summoner = summoner };
        }

        // 召唤者 master 不是玩家 → 判别为“召唤物”。
        private static bool IsForeign(CharacterMaster master)
        {
            // A null master is not foreign, and IsPlayer below is false for null, so an unknown
            // owner is neither.
            if (master == null) return false;
            return master.playerCharacterMasterController == null;
        }

        private static bool IsPlayer(CharacterMaster master)
        {
            return master != null && master.playerCharacterMasterController != null;
        }

        // ---------- 给别的模块用 ----------

        /// <summary>这台炮台是不是别人（召唤物）召唤的。</summary>
        internal static bool IsForeignTurret(CharacterBody turret)
        {
            if (turret == null) return false;
            Claim c;
            // Unknown turrets and turrets with no recorded summoner body both answer false.
            if (!_claims.TryGetValue(turret.GetInstanceID(), out c) || c.summoner == null) return false;
            return IsForeign(c.summoner.master);
        }

        /// <summary>这台炮台是不是玩家自己放的：是就返回那个玩家的身体，否则返回 null。</summary>
        internal static CharacterBody PlayerOwnerOf(CharacterBody turret)
        {
            if (turret == null) return null;
            Claim c;
            if (!_claims.TryGetValue(turret.GetInstanceID(), out c) || c.summoner == null) return null;
            // Returns the summoner body itself, not its master, and only when that master has a
            // player controller.
            return IsPlayer(c.summoner.master) ? c.summoner : null;
        }

        // ---------- 判别工具 ----------
        private static bool IsWalkerTurret(MasterSummon.MasterSummonReport report, CharacterBody body)
        {
            // master 本身
            CharacterMaster master = _reportSummonMaster != null ? _reportSummonMaster.GetValue(report) as CharacterMaster : null;
            // Reads the summoned master from the report again, independently of the caller's copy.
            if (master != null && master.name.StartsWith(TurretMasterName, StringComparison.Ordinal)) return true;

            // 再看 body 名（"EngiWalkerTurretBody(Clone)"）
            if (body != null && IsWalkerTurret(body)) return true;
            return false;
        }

        private static bool IsWalkerTurret(CharacterBody body)
        {
            // Callers check body for null first; name is read without a guard.
            return body.name.StartsWith(TurretBodyName, StringComparison.Ordinal);
        }

        // ---------- 按主人记账 ----------
        // 用 master 的实例号当键；没有主人时是 0。
        private static int KeyFor(CharacterMaster owner)
        {
            // All turrets without a resolved owner share the single list under key 0.
            return owner != null ? owner.GetInstanceID() : 0;
        }

        private static List<CharacterBody> ListFor(int key)
        {
            List<CharacterBody> list;
            // Even a lookup creates and stores an empty list, so reading a new key adds it to
            // _byOwner.
            if (!_byOwner.TryGetValue(key, out list))
            {
                list = new List<CharacterBody>();
                _byOwner[key] = list;
            }
            return list;
        }

        // ---------- 溶菌电池：把“缺的那一台”补回来 ----------
        private static void FillMissingForLysateCell()
        {
            if (!EngineerLysateCell.AutoFill) return;
            _autoFillTimer -= Time.deltaTime;
            if (_autoFillTimer > 0f) return;
            _autoFillTimer = 0.5f;
            // Nothing is filled until a player cast has recorded both a summon and its owner.
            if (_lastSummon == null || _lastOwner == null) return;
            if (!EngineerLysateCell.HasItem(_lastOwner)) return;

            CharacterBody ownerBody = _lastOwner.GetBody();
            // No fill happens while the owner has no body or is dead.
            if (ownerBody == null || ownerBody.healthComponent == null || !ownerBody.healthComponent.alive) return;

            List<CharacterBody> mine = ListFor(KeyFor(_lastOwner));
            int target = EngineerLysateCell.TargetCount(_lastOwner);
            // Compares live turrets with the target, whereas the recast loop in
            // OnServerMasterSummon uses the raw list count.
            if (CountAlive(mine) >= target) return;

            // Suppressing stops the handler's KillOldTurrets from wiping this owner's existing
            // turrets; the handler then runs its own fill loop up to the target.
            _suppressKillOld = true;
            try { Clone(_lastSummon).Perform(); }
            finally { _suppressKillOld = false; }
            // Reports the target count, not how many turrets this pass spawned.
            Log(LogLevel.Info, "溶菌电池：已自动补出第 " + target + " 台移动炮台（主人 " + _lastOwner.name + "）。");
        }

        private static int CountAlive(List<CharacterBody> list)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                CharacterBody b = list[i];
                if (b == null) continue;
                HealthComponent hc = b.healthComponent;
                // A body with no health component counts as alive.
                if (hc == null || hc.alive) n++;
            }
            return n;
        }

        // ---------- 记账 ----------
        private static void Register(CharacterMaster owner, CharacterBody body)
        {
            if (body == null) return;
            int key = KeyFor(owner);
            if (owner != null) _ownerByKey[key] = owner; // 登记主人（便于按键找回人）
            List<CharacterBody> mine = ListFor(key);
            // Casting to object compares references and bypasses Unity's overloaded ==, so the
            // same body reported twice is added only once.
            for (int i = 0; i < mine.Count; i++) if ((object)mine[i] == (object)body) return;
            mine.Add(body);
        }

        // 炮台 master（"EngiWalkerTurretMaster"）上的 AIOwnership 记录的召唤者就是工程师的 master。
        private static CharacterMaster OwnerOf(CharacterMaster turretMaster)
        {
            // Returns null whenever the AIOwnership type, its field, or the component on this
            // master is missing.
            if (turretMaster == null || _aiOwnershipType == null || _aiOwnerMasterField == null) return null;
            var ownership = turretMaster.GetComponent(_aiOwnershipType);
            if (ownership == null) return null;
            return _aiOwnerMasterField.GetValue(ownership) as CharacterMaster;
        }

        /// <summary>
        /// Every listed turret except keep is killed, compared by reference; the return value is
        /// how many were killed.
        /// </summary>
        private static int KillOldTurrets(CharacterMaster owner, CharacterBody keep)
        {
            List<CharacterBody> mine = ListFor(KeyFor(owner));
            List<CharacterBody> victims = new List<CharacterBody>();
            for (int i = 0; i < mine.Count; i++)
            {
                CharacterBody b = mine[i];
                if (b == null || (object)b == (object)keep) continue;
                victims.Add(b);
            }
            for (int i = 0; i < victims.Count; i++)
            {
                // Each victim is removed from the owner list before being killed, so the list
                // never holds a body already sent to Kill.
                mine.Remove(victims[i]);
                Kill(victims[i]);
            }
            return victims.Count;
        }

        // 按溶菌电池算出的上限，多出来的从最老的开始杀。
        private static void EnforceCap()
        {
            // 先把已销毁的炮台从列表里清掉
            List<int> keys = new List<int>(_byOwner.Keys);
            // Iterates over a snapshot of the keys taken before any list is changed.
            for (int k = 0; k < keys.Count; k++)
            {
                List<CharacterBody> list = _byOwner[keys[k]];
                // Unity's == reports destroyed objects as null; those and dead-but-present bodies
                // are pruned first, which keeps the count below true.
                for (int i = list.Count - 1; i >= 0; i--) if (list[i] == null || (list[i].healthComponent != null && !list[i].healthComponent.alive)) list.RemoveAt(i);
                // Register appends, so index 0 is the earliest registered turret: with target 2
                // and three live turrets, the first one is killed and two remain.
                int target = CapFor(keys[k], list);
                while (list.Count > target)
                {
                    CharacterBody oldest = list[0];
                    list.RemoveAt(0);
                    Kill(oldest);
                }
            }
        }

        // EnforceCap 拿到的是整数键（master 实例号）——反查回主人（拿不到就按这组里任一台炮台记的召唤者找）
        private static int CapFor(int key, List<CharacterBody> list)
        {
            CharacterMaster m;
            // Key 0, or any key never stored, falls back to the summoner of the first claimed
            // turret in the list; TargetCount may then receive null.
            if (!_ownerByKey.TryGetValue(key, out m)) m = MasterOf(list);
            return EngineerLysateCell.TargetCount(m);
        }

        private static CharacterMaster MasterOf(List<CharacterBody> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                CharacterBody b = list[i];
                if (b == null) continue;
                Claim c;
                if (_claims.TryGetValue(b.GetInstanceID(), out c) && c.summoner != null) return c.summoner.master;
            }
            return null;
        }

        private static void Kill(CharacterBody turret)
        {
            if (turret == null) return;
            // Forget is called before the kill, whether or not the turret has a master.
            EngineerShoulderTurrets.Forget(turret); // 配对表顺手忘了，免得表长了
            CharacterMaster master = turret.master;
            if (master != null)
            {
                // With a master present only TrueKill is used; the body's Suicide is the path for
                // a masterless turret.
                master.TrueKill();
                return;
            }
            HealthComponent hc = turret.healthComponent;
            if (hc != null) hc.Suicide(null, null, DamageType.Generic);
        }

        // 把一次召唤的参数原样搬到另一次召唤上（逐个实例字段复制）。
        private static MasterSummon Clone(MasterSummon source)
        {
            // Every public and non-public instance field is assigned straight across, so
            // reference-type fields end up shared between source and copy.
            MasterSummon copy = new MasterSummon();
            FieldInfo[] fs = typeof(MasterSummon).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fs.Length; i++) fs[i].SetValue(copy, fs[i].GetValue(source));
            return copy;
        }

        // ---------- 小工具 ----------
        private static void LogOnce(ref bool flag, LogLevel level, string message)
        {
            // The flag is passed by ref, so the caller's static field is set and the message is
            // never repeated.
            if (flag) return;
            flag = true;
            Log(level, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        /// <summary>
        /// Stored per turret instance ID in _claims; summoner may be null when the summon had no
        /// summoner body.
        /// </summary>
        private sealed class Claim
        {
            public CharacterBody turret;    // 这台炮台身体
            public CharacterBody summoner;  // 召唤它的身体（通常是工程师身体）
        }
    }
}
