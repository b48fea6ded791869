/*
 * Makes the Artificer's Ion Surge spawn plasma bolts that circle the caster until they hit an
 * enemy, and lets those orbs trade with the primary skill's charges. Init binds the config
 * entries, and Patch installs Harmony postfixes; Init should run first, otherwise every reader
 * uses its default. The FlyUpState.OnEnter postfix refills up to three primary charges, fires the
 * remaining bolts through ProjectileManager while a capture flag is on, and turns each captured
 * instance into an IonSurgePlasmaOrbDriver. The SkillDef.OnExecute postfix spends one orb to
 * restore a charge when the last charge is used, and the DetonateNoDestroy postfix destroys an orb
 * after it explodes. Per-caster orb lists and a shared orbit start time live in static
 * dictionaries keyed by the body's instance ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace CalveVel
{
    // ── 工匠「离子浪涌」环绕等离子弹 ─────────────────────────────────────
    public static class ArtificerIonSurgeOrbs
    {
        private const string Section = "Artificer";

        // 直接复用游戏内现成的「等离子弹」prefab，爆炸与连锁闪电照走原版管线。
        private const string PlasmaPrefabPath = "Assets/RoR2/Base/Characters/Mage/Skills/MageLightningboltBasic.prefab";

        // 每次施放「离子浪涌」生成几枚 / 同时存在上限
        private const int DefaultPerCast = 3;
        private const int DefaultMaxOrbs = 6;

        // 伤害倍率（乘攻击力），环绕球命中才吃。等离子弹原版倍率 = 2.8。
        private const float DefaultDamageCoefficient = 2.8f;

        /// <summary>
        /// Bound by Init; until then they are null and each reader below falls back to its built-in
        /// default.
        /// </summary>
        private static ConfigEntry<bool>  _enabled;
        private static ConfigEntry<int>   _perCast;
        private static ConfigEntry<int>   _maxOrbs;
        private static ConfigEntry<float> _damageCoefficient;
        // 半径 / 角速度：默认接探寻者环绕灵球同款 4.75 半径 / 220 度/秒，运行期读取。
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _degreesPerSecond;

        private static ManualLogSource _log;
        private static GameObject _plasmaPrefab;   // lazy 解析到的等离子弹 prefab
        /// <summary>
        /// Set on the first lookup so a failed prefab search is not repeated; after that
        /// GetPlasmaPrefab keeps returning null for the rest of the process.
        /// </summary>
        private static bool _prefabTried;
        /// <summary>
        /// Makes the success message in SpawnOrbs appear only once per process.
        /// </summary>
        private static bool _logged;

        // ── 运行期状态 ────────────────────────────────────────────────────
        private static readonly FieldInfo CatalogPrefabsField =
            AccessTools.Field(typeof(ProjectileCatalog), "projectilePrefabs");

        // 兜底：EntityStates.Mage.Weapon.FireFireBolt.projectilePrefab
        private static readonly Type FireBoltStateType =
            AccessTools.TypeByName("EntityStates.Mage.Weapon.FireFireBolt");
        /// <summary>
        /// Null when the state type cannot be found, which just skips the third lookup in
        /// GetPlasmaPrefab.
        /// </summary>
        private static readonly FieldInfo FireBoltPrefabField =
            FireBoltStateType != null ? AccessTools.Field(FireBoltStateType, "projectilePrefab") : null;

        // 每个施放者的环绕球列表与起始纪元
        private static readonly Dictionary<int, List<IonSurgePlasmaOrbDriver>> Orbs =
            new Dictionary<int, List<IonSurgePlasmaOrbDriver>>();
        /// <summary>
        /// Orbit start time per caster. Every orb of a caster measures its angle from this one
        /// value, so new orbs join in step with existing ones. It is removed whenever a caster's
        /// list is found empty, so the next batch starts a fresh orbit.
        /// </summary>
        private static readonly Dictionary<int, float> Epochs = new Dictionary<int, float>();

        // 捕获补丁在发射期间收集到的新射弹 Awake（Postfix 中只收集，FireProjectile 返回后统一挂载）
        private const string PlasmaPrefabName = "MageLightningboltBasic";
        /// <summary>
        /// True only around the FireProjectile loop in SpawnOrbs; CaptureAwakePostfix ignores every
        /// Awake outside that window, and the FlyUp catch block closes it if an exception escapes
        /// mid-loop.
        /// </summary>
        private static bool _captureActive;
        /// <summary>
        /// Filled by CaptureAwakePostfix and drained by SpawnOrbs right after the firing loop;
        /// being shared static state, it is cleared before and after each use.
        /// </summary>
        private static readonly List<Component> CapturedAwakes = new List<Component>();

        /// <summary>
        /// Binds six entries in the Artificer section and keeps the logger for Log. Count, damage,
        /// radius and speed are read each time they are used, so edits apply without repatching;
        /// the enabled switch is checked by Patch and again at the top of each postfix.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind(Section, "IonSurgeOrbitEnabled", true,
                "是否让工匠「离子浪涌」放出环绕自身的等离子弹。");
            _perCast = cfg.Bind(Section, "IonSurgeOrbsPerCast", DefaultPerCast,
                "每次施放「离子浪涌」新增几枚环绕等离子弹。3 = 每次施放新增 3 枚。");
            _maxOrbs = cfg.Bind(Section, "IonSurgeMaxOrbs", DefaultMaxOrbs,
                "同时存在的环绕等离子弹上限。6 = 两次施放叠满。运行期读取。");
            _damageCoefficient = cfg.Bind(Section, "IonSurgeOrbDamageCoefficient", DefaultDamageCoefficient,
                "每枚环绕球命中时的伤害倍率（乘攻击力）。2.8 = 原版等离子弹的倍率。");
            _radius = cfg.Bind(Section, "IonSurgeOrbRadius",
                4.75f, "环绕半径（米）。4.75 = 探寻者环绕灵球的原版半径。运行期读取。");
            _degreesPerSecond = cfg.Bind(Section, "IonSurgeOrbDegreesPerSecond",
                220f, "环绕角速度（度/秒）。220 = 探寻者环绕灵球的原版速度。运行期读取。");
        }

        /// <summary>
        /// Treated as enabled when Init has not run, because the entry is still null.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        // 配置读取：非法值（过小 / 负数 / 0）回落到默认值。
        private static int PerCast() { int v = _perCast != null ? _perCast.Value : DefaultPerCast; return v < 1 ? 1 : v; }
        /// <summary>
        /// Like PerCast above, values below 1 are clamped to 1 rather than reset to the default, so
        /// 0 or -2 gives one orb per cast and a cap of one.
        /// </summary>
        private static int MaxOrbs() { int v = _maxOrbs != null ? _maxOrbs.Value : DefaultMaxOrbs; return v < 1 ? 1 : v; }
        /// <summary>
        /// Written as !(v &gt;= 0) so NaN also falls back to 2.8; zero is kept and gives
        /// zero-damage orbs.
        /// </summary>
        private static float DamageCoefficient() { float v = _damageCoefficient != null ? _damageCoefficient.Value : DefaultDamageCoefficient; return !(v >= 0f) ? DefaultDamageCoefficient : v; }
        /// <summary>
        /// NaN, zero and negative radii all fall back to 4.75.
        /// </summary>
        private static float Radius() { float v = _radius != null ? _radius.Value : 4.75f; return !(v > 0f) ? 4.75f : v; }
        /// <summary>
        /// Only magnitudes under 0.001 fall back to 220; a negative speed is kept and reverses the
        /// orbit direction. The driver divides by this value, so near-zero must not pass.
        /// </summary>
        private static float DegreesPerSecond() { float v = _degreesPerSecond != null ? _degreesPerSecond.Value : 220f; return Mathf.Abs(v) < 1e-3f ? 220f : v; }

        /// <summary>
        /// Builds a one-line bracketed status tag; only the per-cast count, cap and damage factor
        /// come from config, the rest of the text is fixed.
        /// </summary>
        public static string Summary()
        {
            if (!IsEnabled) return " [离子浪涌环绕球:原版]";
            return " [离子浪涌环绕球: 每次 +" + PerCast() +
                   " 枚 / 上限 " + MaxOrbs() + " 枚 / " + DamageCoefficient().ToString("0.##") + " 倍伤害 / 命中前不限时 / 命中即消失 / 浪涌先补最多 3 层充能再少生成球 / 等离子弹用掉最后 1 层时消耗 1 球补回 1 层]";
        }

        public static void Patch(Harmony harmony)
        {
            // With the switch off at this moment no method is patched at all, so the later
            // per-call IsEnabled checks never get a chance to run.
            if (!IsEnabled)
            {
                Log(LogLevel.Info, "离子浪涌环绕球：按配置保持原版，不挂补丁。");
                return;
            }

            // 支撑壳 1：FlyUpState.OnEnter —— 施放「离子浪涌」时在施放者身边生成环绕球。
            MethodInfo flyUpOnEnter = AccessTools.Method(typeof(EntityStates.Mage.FlyUpState), "OnEnter");
            // Without this target the method stops here, so none of the other three postfixes is
            // installed either.
            if (flyUpOnEnter == null)
            {
                Log(LogLevel.Error, "离子浪涌环绕球补丁失败：取不到 FlyUpState.OnEnter。");
                return;
            }
            SafePatch(harmony, flyUpOnEnter, nameof(FlyUpOnEnterPostfix), "FlyUpState.OnEnter",
                "每次施放 +" + PerCast() + " 枚环绕球");

            // 支撑壳 3「用尽补能」：等离子弹用掉最后 1 层充能时，消耗 1 枚环绕球补回 1 层。
            MethodInfo skillExecute = AccessTools.Method(typeof(SkillDef), nameof(SkillDef.OnExecute));
            // The charge-for-orb trade is optional: a missing target only logs a warning and
            // patching continues.
            if (skillExecute != null)
            {
                SafePatch(harmony, skillExecute, nameof(PlasmaBoltOnExecutePostfix), "SkillDef.OnExecute",
                    "等离子弹用掉最后 1 层充能时消耗 1 球补回 1 层");
            }
            else
            {
                Log(LogLevel.Warning, "离子浪涌充能互通：取不到 SkillDef.OnExecute，用尽补能未挂载。");
            }

            // 支撑壳 2：ProjectileImpactExplosion.Awake —— 发射窗口内记下新生成的等离子弹实例，
            // 之后挂 IonSurgePlasmaOrbDriver。
            MethodInfo awake = AccessTools.Method(typeof(ProjectileImpactExplosion), "Awake");
            // Without this postfix nothing is captured, so every cast fires bolts and then ends
            // with the no-instances warning in SpawnOrbs.
            if (awake != null)
            {
                SafePatch(harmony, awake, nameof(CaptureAwakePostfix), "ProjectileImpactExplosion.Awake",
                    "发射窗口内记下新射弹");
            }

            // 命中即消失：环绕球的 destroyOnEnemy=false，由 DetonateNoDestroy 的 Postfix
            // 在爆炸之后把它销毁（爆炸 + 连锁闪电不受影响）。
            MethodInfo detonateNoDestroy = AccessTools.Method(typeof(ProjectileExplosion), "DetonateNoDestroy");
            // Without it, orbs that hit an enemy explode but stay alive and keep orbiting, because
            // Configure sets destroyOnEnemy to false.
            if (detonateNoDestroy != null)
            {
                SafePatch(harmony, detonateNoDestroy, nameof(DetonateNoDestroyPostfix), "ProjectileExplosion.DetonateNoDestroy",
                    "环绕球命中后立刻销毁");
            }
            else
            {
                Log(LogLevel.Warning, "离子浪涌环绕球：取不到 DetonateNoDestroy，命中后球不会消失。");
            }
        }

        // ── 命中后销毁 Postfix（ProjectileExplosion.DetonateNoDestroy 之后）─────────────────
        // 只销毁环绕球（driver 非空 && Alive）；异常自行吞掉。
        public static void DetonateNoDestroyPostfix(object __instance)
        {
            // Runs for every ProjectileExplosion that detonates; ordinary projectiles carry no
            // driver and are left alone. Alive is cleared before Destroy so the pruning in
            // SpawnOrbs and ConsumeOrbForCharge drops this orb even though Unity only removes the
            // object at the end of the frame.
            try
            {
                if (!IsEnabled || __instance == null) return;
                var comp = __instance as Component;
                var orbObject = comp != null ? comp.gameObject : null;
                if (orbObject == null) return;
                var driver = orbObject.GetComponent<IonSurgePlasmaOrbDriver>();
                if (driver == null || !driver.Alive) return;   // 不是环绕球或已销毁 → 忽略

                // 置 Alive=false 并销毁。
                driver.Alive = false;
                UnityEngine.Object.Destroy(orbObject);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "离子浪涌环绕球：命中销毁异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 等离子弹技能 token 的过滤子串（依赖 skillNameToken 而非 GameObject.name）。
        private const string PlasmaSkillToken = "MAGE_PRIMARY_LIGHTNING";

        // 浪涌施放时最多补回的等离子弹充能层数。
        private const int MaxRefillPerCast = 3;

        // 取施放者身上的等离子弹（Primary 槽）GenericSkill；非工匠/无该槽位 → null。
        private static GenericSkill GetPlasmaPrimary(CharacterBody body)
        {
            // Returns the primary slot only when its skill token contains the plasma token, so
            // bodies whose primary is another skill get no refill and the full orb count.
            if (body == null || body.skillLocator == null) return null;
            var primary = body.skillLocator.primary;
            if (primary == null) return null;
            var def = primary.skillDef;
            var token = def != null ? def.skillNameToken : null;
            if (string.IsNullOrEmpty(token) ||
                token.IndexOf(PlasmaSkillToken, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }
            return primary;
        }

        // 用尽补能：SkillDef.OnExecute 之后剩余 stock 为 0 时，消耗 1 枚环绕球并把充能补回 1 层。
        public static void PlasmaBoltOnExecutePostfix(SkillDef __instance, GenericSkill skillSlot)
        {
            // Runs after every SkillDef.OnExecute in the game, so the token filter below is what
            // limits it to the plasma bolt. If a shot leaves stock at 0 and the caster has living
            // orbs, one orb is consumed and stock becomes 1; with no living orbs the stock stays
            // at 0.
            try
            {
                if (!IsEnabled || __instance == null || skillSlot == null) return;

                // 名称过滤：仅等离子弹（原版 token = MAGE_PRIMARY_LIGHTNING）。
                var token = __instance.skillNameToken;
                if (string.IsNullOrEmpty(token) ||
                    token.IndexOf(PlasmaSkillToken, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                // OnExecute 在扣减之后：此刻 stock == 0 表示本次用掉最后 1 层。
                if (skillSlot.stock > 0) return;   // 未用掉最后 1 层 → 不动

                // 须有环绕球可供消耗（没球就不能补）。
                var body = skillSlot.characterBody;
                if (body == null) return;
                // Looks up the same per-body list SpawnOrbs fills, since both key on the body's
                // instance ID.
                if (!ConsumeOrbForCharge(body, body.gameObject)) return;   // 没球 → 不补

                skillSlot.stock = 1;   // 等离子弹只补 1 层（消耗 1 枚环绕球）。
                Log(LogLevel.Info, "等离子弹用尽最后 1 层：消耗 1 枚环绕球，充能 0→" + skillSlot.stock + "/" + skillSlot.maxStock);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "离子浪涌充能互通：用尽补能异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // 消耗列表末尾的 1 枚环绕球，其余环绕球重新均分槽位；没有可用的球时返回 false。
        private static bool ConsumeOrbForCharge(CharacterBody body, GameObject owner)
        {
            // Dead entries are pruned first so a destroyed orb is never spent. The last entry is
            // the most recently added orb. The survivors are then re-spaced: three orbs at 0°,
            // 120° and 240° become two at 0° and 180°, and SetSlot also re-anchors their start
            // direction to the owner's current facing.
            int key = body.GetInstanceID();
            List<IonSurgePlasmaOrbDriver> list;
            if (!Orbs.TryGetValue(key, out list) || list == null) return false;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null || !list[i].Alive)
                {
                    list.RemoveAt(i);
                }
            }

            // An emptied list also drops its start time, matching the same step in SpawnOrbs.
            if (list.Count == 0)
            {
                Epochs.Remove(key);
                return false;
            }

            int last = list.Count - 1;
            var orb = list[last];
            list.RemoveAt(last);
            if (orb != null) orb.Retire();

            float epoch;
            if (!Epochs.TryGetValue(key, out epoch))
            {
                // A missing start time is replaced by the current time for this redistribution
                // only; it is not stored.
                epoch = Time.fixedTime;
            }
            Redistribute(list, epoch, owner);
            return true;
        }

        // 浪涌施放时先补等离子弹充能（最多 MaxRefillPerCast 层，且不超过本次生成数与缺口），返回补了几层。
        private static int RefillPrimaryCharges(CharacterBody body)
        {
            // Adds the smallest of the missing charges, PerCast and 3. Example: stock 1 of 4 with
            // PerCast 3 gives missing 3 and refill 3, and SpawnOrbs then fires 3 − 3 = 0 orbs;
            // stock 3 of 4 refills 1 and fires 2. An exception counts as zero refilled, so the
            // orbs are still spawned in full.
            try
            {
                var primary = GetPlasmaPrimary(body);
                if (primary == null) return 0;

                int before = primary.stock;
                int max = primary.maxStock;
                int missing = max - before;
                if (missing <= 0) return 0;

                int refill = Mathf.Min(missing, Mathf.Min(PerCast(), MaxRefillPerCast));
                if (refill <= 0) return 0;

                primary.stock = before + refill;
                Log(LogLevel.Info, "离子浪涌：等离子弹充能 " + before + "→" + primary.stock + "/" + max +
                    "，补 " + refill + " 层，本次少生成 " + refill + " 枚环绕球。");
                return refill;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "离子浪涌充能互通：补能异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
                return 0;
            }
        }

        // 按方法名后缀挂 Prefix 或 Postfix；失败只记日志。
        private static void SafePatch(Harmony harmony, MethodInfo target, string patchName, string targetLabel, string description)
        {
            // Exactly one of prefix and postfix is set, chosen by the name's suffix; every name
            // passed in this class ends in Postfix. If harmony.Patch throws, the error is logged
            // and Patch moves on to the next target.
            HarmonyMethod prefix = patchName.EndsWith("Prefix", StringComparison.Ordinal)
                ? new HarmonyMethod(AccessTools.Method(typeof(ArtificerIonSurgeOrbs), patchName))
                : null;
            HarmonyMethod postfix = prefix == null
                ? new HarmonyMethod(AccessTools.Method(typeof(ArtificerIonSurgeOrbs), patchName))
                : null;
            try
            {
                harmony.Patch(target, prefix, postfix);
                Log(LogLevel.Info, "补丁已挂载：" + targetLabel + " <- " + patchName + "（" + description + "）");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, description + " 补丁失败 —— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ── 发射窗口捕获（ProjectileImpactExplosion.Awake Postfix）────────────
        // Postfix 中只收集新射弹，FireProjectile 返回后统一挂载
        public static void CaptureAwakePostfix(object __instance)
        {
            // Only instances woken during the firing loop in SpawnOrbs are kept, and only if the
            // object name contains the prefab name; a substring test also matches names with a
            // clone suffix. Drivers are attached later in SpawnOrbs, so this postfix only records
            // the component.
            if (!_captureActive || __instance == null) return;
            var comp = __instance as Component;
            if (comp != null && comp.gameObject != null && !string.IsNullOrEmpty(comp.gameObject.name) &&
                comp.gameObject.name.IndexOf(PlasmaPrefabName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                CapturedAwakes.Add(comp);
            }
        }

        // ── 离子浪涌环绕球：支撑壳 1（FlyUpState.OnEnter Postfix，施放时生成）─
        // 仅在拥有权限的一端、施放者有 master 时生成。
        public static void FlyUpOnEnterPostfix(object __instance)
        {
            try
            {
                if (!IsEnabled || __instance == null) return;
                // isAuthority and gameObject are looked up through ReadProperty; a missing
                // property yields null and ends the postfix without spawning.
                var isAuth = ReadProperty(__instance, "isAuthority");
                if (!(isAuth is bool) || !(bool)isAuth) return;
                var ownerObj = ReadProperty(__instance, "gameObject") as GameObject;
                if (ownerObj == null) return;
                var body = ownerObj.GetComponent<CharacterBody>();
                if (body == null || body.master == null) return;

                SpawnOrbs(ownerObj, body);
            }
            catch (Exception ex)
            {
                // An exception thrown inside the firing loop would leave the capture window open,
                // so it is closed and the buffer emptied here.
                _captureActive = false;
                CapturedAwakes.Clear();
                Log(LogLevel.Warning, "离子浪涌环绕球：施放时异常（已忽略）—— " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Runs in a fixed order: prune dead orbs, refill primary charges, work out how many to
        /// fire, fire them with capture on, attach drivers, then re-space the whole ring. Example
        /// with PerCast 3 and MaxOrbs 6: four living orbs and one refilled charge give room 2 and n
        /// = min(3 − 1, 2) = 2.
        /// </summary>
        private static void SpawnOrbs(GameObject owner, CharacterBody body)
        {
            var prefab = GetPlasmaPrefab();
            // When every prefab lookup has failed, a cast does nothing extra, not even the charge
            // refill.
            if (prefab == null) return;

            int key = body.GetInstanceID();
            List<IonSurgePlasmaOrbDriver> list;
            if (!Orbs.TryGetValue(key, out list))
            {
                list = new List<IonSurgePlasmaOrbDriver>();
                Orbs[key] = list;
            }

            // 失效 driver（null 或 Alive=false）先移除，不占 maxOrbs 上限额。
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null || !list[i].Alive)
                {
                    list.RemoveAt(i);
                }
            }

            if (list.Count == 0)
            {
                Epochs.Remove(key);   // 全灭 → 下次再记原始纪元（绕行段从 0 起）
            }

            // 发射前先用浪涌补等离子弹充能（最多 MaxRefillPerCast=3 层），
            // 补了几层就少生成几枚环绕球。
            int refilled = RefillPrimaryCharges(body);

            // 只在「上限 − 现存枚数」内补足本次应生成数量。
            int room = MaxOrbs() - list.Count;
            int n = Mathf.Min(Mathf.Max(0, PerCast() - refilled), room);
            // Existing orbs are refreshed only when nothing was refilled and the cap is full; a
            // cast that refilled charges but had no room for orbs leaves them as they are.
            if (n <= 0)
            {
                // 没有补能且已满上限 → 本次不生成，只刷新已存在环绕球的寿命。
                if (refilled <= 0 && room <= 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] != null) list[i].Refresh();
                    }
                }
                return;
            }

            // 伤害 = 攻击力 × 倍率，不叠浪涌自身的乘数。
            float damage = body.damage * DamageCoefficient();
            // 同一批环绕球共用一次暴击判定
            bool crit = body.RollCrit();

            // An existing start time is reused so the new batch joins the running rotation;
            // otherwise this cast sets it and stores it.
            float epoch;
            if (!Epochs.TryGetValue(key, out epoch))
            {
                epoch = Time.fixedTime;
                Epochs[key] = epoch;
            }

            // ── 捕获补丁现场 FireProjectile（Awake Postfix 只收集实例）──
            CapturedAwakes.Clear();
            // Every FireProjectile call below runs between this write and the reset after the
            // loop, so any matching Awake that happens during a call is captured.
            _captureActive = true;
            for (int i = 0; i < n; i++)
            {
                var fireInfo = new FireProjectileInfo
                {
                    projectilePrefab = prefab,
                    position = body.corePosition,
                    rotation = Quaternion.identity,
                    owner = owner,
                    damage = damage,
                    force = 0f,
                    crit = crit,
                    damageColorIndex = DamageColorIndex.Default,
                    target = null,
                    speedOverride = 0f,
                    fuseOverride = -1f,
                    damageTypeOverride = null,
                };
                // Each bolt starts at the body's core position; its movement is handed to the
                // driver once Configure runs on it.
                ProjectileManager.instance.FireProjectile(fireInfo);
            }
            _captureActive = false;

            // ── 把捕获到的每个实例挂成 driver（捕获顺序即生成顺序）──
            int placed = 0;
            // At most n drivers are attached even if more matching instances were captured; a
            // driver already on the object is reused, and Configure resets its state.
            for (int i = 0; i < CapturedAwakes.Count && placed < n; i++)
            {
                var c = CapturedAwakes[i];
                var go = c != null ? c.gameObject : null;
                if (go == null) continue;   // 实例已销毁 → 跳过
                var driver = go.GetComponent<IonSurgePlasmaOrbDriver>();
                if (driver == null) driver = go.AddComponent<IonSurgePlasmaOrbDriver>();
                driver.Configure(owner, epoch, Radius(), DegreesPerSecond());
                list.Add(driver);
                placed++;
            }
            CapturedAwakes.Clear();

            if (placed <= 0)
            {
                Log(LogLevel.Warning, "离子浪涌环绕球：本次没有捕获到新生成的等离子弹实例，环绕球未生成（发射本身可能已执行）。");
                return;
            }

            // Re-spacing covers old and new orbs together: growing from 3 to 6 orbs moves them
            // from 120° apart to 60° apart.
            Redistribute(list, epoch, owner);

            if (!_logged)
            {
                _logged = true;
                Log(LogLevel.Info, "离子浪涌环绕球已生效：每次 " + PerCast() + " 枚 / 上限 " + MaxOrbs() +
                    " 枚，命中前不限时、命中即爆炸并消失（爆炸 + 连锁闪电照走）。");
            }

            // 超出上限的部分从列表末尾移除（防配置调小后残留）
            for (int i = list.Count - 1; i >= MaxOrbs(); i--)
            {
                var old = list[i];
                if (old != null) old.Retire();
                list.RemoveAt(i);
            }
        }

        /// <summary>
        /// Gives every driver slot i of the list's length, which the driver turns into an angle
        /// offset of 360·i/count, and points all of them at the shared start time and the owner's
        /// current facing.
        /// </summary>
        private static void Redistribute(List<IonSurgePlasmaOrbDriver> list, float epoch, GameObject owner)
        {
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                var d = list[i];
                if (d != null) d.SetSlot(i, count, epoch, owner);
            }
        }

        private static GameObject GetPlasmaPrefab()
        {
            // Cached after the first success. Three sources are tried in order: the catalog's
            // private prefab array, an Addressables load by path, then the bolt state's static
            // field. Each result is accepted only if its name equals the prefab name exactly.
            if (_plasmaPrefab != null) return _plasmaPrefab;
            if (_prefabTried) return null;
            _prefabTried = true;

            // 1) 反射 ProjectileCatalog 私有静态字段（遍历已加载的射弹 prefab）
            try
            {
                var arr = CatalogPrefabsField != null ? CatalogPrefabsField.GetValue(null) as System.Array : null;
                if (arr != null)
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var p = arr.GetValue(i) as GameObject;
                        if (p != null && p.name == PlasmaPrefabName)
                        {
                            _plasmaPrefab = p;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "离子浪涌环绕球：从 ProjectileCatalog 取 prefab 失败 —— " + ex.GetType().Name + " " + ex.Message);
            }

            // 2) 兜底：Addressables 按路径直接取
            if (_plasmaPrefab == null)
            {
                try
                {
                    // WaitForCompletion blocks until the load finishes, so this fallback runs
                    // synchronously during the first cast.
                    var byPath = Addressables.LoadAssetAsync<GameObject>(PlasmaPrefabPath).WaitForCompletion();
                    if (byPath != null && byPath.name == PlasmaPrefabName) _plasmaPrefab = byPath;
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "离子浪涌环绕球：Addressables 取 prefab 失败 —— " + ex.GetType().Name + " " + ex.Message);
                }
            }

            // 3) 兜底：FireFireBolt.projectilePrefab（静态字段，纯引用读取）
            if (_plasmaPrefab == null && FireBoltPrefabField != null)
            {
                try
                {
                    var p = FireBoltPrefabField.GetValue(null) as GameObject;
                    if (p != null && p.name == PlasmaPrefabName) _plasmaPrefab = p;
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, "离子浪涌环绕球：ESC 静态字段取 prefab 失败 —— " + ex.GetType().Name + " " + ex.Message);
                }
            }

            Log(LogLevel.Info, "离子浪涌环绕球：已载入等离子弹 prefab —— " + (_plasmaPrefab != null ? _plasmaPrefab.name : "null"));
            return _plasmaPrefab;
        }

        /// <summary>
        /// Returns the first property with this name found from the runtime type up through its
        /// base types, public or not, or null if none exists. The instance must be non-null.
        /// </summary>
        private static object ReadProperty(object instance, string name)
        {
            // GetProperty 不含 base 实现 → 逐级上溯父类声明
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null) return p.GetValue(instance, null);
            }
            return null;
        }

        /// <summary>
        /// Messages logged before Init stores a logger are dropped without output.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
