/*
 * Acts as the BepInEx plugin entry point: it first checks the on-disk config format version, then
 * registers a fixed, ordered list of module wrappers and runs each one's Init, and afterwards
 * drives their per-frame and physics-frame callbacks from Update and FixedUpdate. SyncConfigFile
 * reads the stored version straight from disk through ReadVersionFromDisk. On a mismatch it copies
 * the file to .bak, clears the in-memory and orphaned entries, and deletes the file. It must run
 * before any module binds its settings. Each wrapper carries an Alive flag, so an exception in one
 * module's callback turns off only that module for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using R2API;

namespace RallaTra
{
    /// <summary>
    /// RallaTra 总入口。
    /// 不改任何已有角色模块的逻辑 —— 那些模块各自绑自己的配置。
    /// 本总码只负责：（1）统一管理配置文件格式版本（版本号在这里集中管理，模组升级改配置格式时不用去每个角色模块里各改一遍）；
    /// （2）按顺序初始化并调度所有角色模块。
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.SoftDependency)]
    public class RallaTraPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.obbenor.rallatra";
        public const string PluginName = "RallaTra";
        /// <summary>
        /// Only appears in the attribute and the load log; whether the config file is refreshed
        /// depends on ConfigVersion, not on this string.
        /// </summary>
        public const string PluginVersion = "1.5.5";

        // 配置文件统一格式版本。
        // 一旦升级时把这里的数字往上加，配置文件里记到的版本号就会和新数字对不上，总码就会把旧配置文件备份成 .bak、改从当前默认值重新生成一份新格式的。
        public const int ConfigVersion = 92;
        /// <summary>
        /// Section and key are used by the Bind call in Awake, but ReadVersionFromDisk matches only
        /// the key as a line prefix and ignores which section the line sits in.
        /// </summary>
        private const string ConfigVersionSection = "General";
        private const string ConfigVersionKey = "ConfigVersion";

        /// <summary>
        /// 在角色模块初始化之前先把配置文件统一格式升级好。
        /// 这里只读一次文件里记到的版本号，对不上就备份老文件、清空并删除，让角色模块用新默认值重新生成。
        /// </summary>
        private void SyncConfigFile()
        {
            string path = Config.ConfigFilePath;

            bool configFileExists;
            // Any exception from the path check counts as "no file", and then nothing is upgraded.
            try { configFileExists = !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch (Exception) { configFileExists = false; }
            if (!configFileExists)
            {
                return;
            }

            // A missing or unparseable version line yields -1, which can never equal
            // ConfigVersion, so such a file always takes the refresh path. A file recording 91
            // also mismatches 92 and is refreshed.
            int foundVersionInFile = ReadVersionFromDisk(path);
            if (foundVersionInFile == ConfigVersion)
            {
                // 版本对得上，什么都不用做。
                return;
            }

            // 清空前先备份老文件，万一出问题还能找回来设置。
            string backupPath = path + ".bak";
            // Overwrite is true, so each refresh replaces the previous backup and only the most
            // recent old file is kept.
            try { File.Copy(path, backupPath, true); }
            catch (Exception copyEx)
            {
                // A failed backup is logged but does not stop the refresh, so old settings can be
                // lost without a .bak.
                Logger.LogWarning($"RallaTra：备份旧配置文件失败（{copyEx.Message}），仍会继续覆盖。");
            }

            // 先把 BepInEx 那边已经加载进内存的配置条目清空，免得 `Config.Bind` 读出文件里的老值覆盖新的默认值。
            try { Config.Clear(); }
            catch (Exception clearEx)
            {
                Logger.LogWarning($"RallaTra：清空内存配置失败（{clearEx.Message}），可能有旧值残留。");
            }

            // 还要清掉文件里读到但没登记的条目（OrphanedEntries），否则保存时它们会被原样写回去。
            ClearOrphanedConfigEntries();

            // This flag only decides whether the success message is logged; a failed delete leaves
            // the old file in place.
            bool configFileDeleted;
            try
            {
                File.Delete(path);
                configFileDeleted = true;
            }
            catch (Exception oldFileDeleteEx)
            {
                Logger.LogWarning($"RallaTra：删除旧配置文件失败（{oldFileDeleteEx.Message}），配置可能没更新。");
                configFileDeleted = false;
            }

            if (configFileDeleted)
            {
                // The -1 sentinel from ReadVersionFromDisk is shown as "no version number" instead
                // of as a number.
                Logger.LogWarning($"RallaTra：配置文件是旧版本（{(foundVersionInFile < 0 ? "没有版本号" : $"版本 {foundVersionInFile}")}），已用当前版本 {ConfigVersion} 的默认值重新生成。旧文件备份在 {backupPath}（想找回以前的设置就从那里 copy）。");
            }
        }

        /// <summary>清空 BepInEx 配置里从文件读到但没有登记的条目。</summary>
        private void ClearOrphanedConfigEntries()
        {
            // 先尝试通过反射清空 BepInEx 的 OrphanedEntries 属性。
            try
            {
                // The property is looked up by name, including non-public members. If it is absent
                // or its value is not an IDictionary, dict stays null and the fallback below runs.
                PropertyInfo prop = Config.GetType().GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                System.Collections.IDictionary dict = prop != null ? prop.GetValue(Config, null) as System.Collections.IDictionary : null;
                if (dict != null)
                {
                    dict.Clear();
                    // Returning here skips the fallback, which would otherwise rewrite the file on
                    // disk.
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception while reflecting is only logged; control still falls through to the
                // fallback.
                Logger.LogWarning($"RallaTra：清理 BepInEx 配置缓存失败（{ex.Message}）。");
            }

            // 拿不到那个属性时，把配置文件清空再重新加载，让缓存里也不再有旧条目。
            try
            {
                // Fallback: the file is emptied first, so Reload reads nothing back and the cache
                // holds no old entries. Clear then drops whatever Reload registered. The emptied
                // file is deleted afterwards by SyncConfigFile.
                File.WriteAllText(Config.ConfigFilePath, string.Empty);
                Config.Reload();
                Config.Clear();
            }
            catch (Exception rebuildEx)
            {
                Logger.LogWarning($"RallaTra：重建配置缓存失败（{rebuildEx.Message}），新默认值可能不生效。");
            }
        }

        // 直接从磁盘读一次配置文件取出记到的版本号。
        // 文件不存在或读不出来就返回 -1（视作“没有版本信息”，同样当作需要刷新处理）。
        private static int ReadVersionFromDisk(string path)
        {
            try
            {
                // Rechecked here because the method is static and takes any path, independent of
                // the caller's own check.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return -1;
                }

                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // Lines are trimmed first, so leading whitespace does not hide the key. The
                    // first line whose text after '=' parses as an int wins; a prefixed line that
                    // fails to parse is skipped and scanning continues.
                    if (line.StartsWith(ConfigVersionKey))
                    {
                        int eq = line.IndexOf('=');
                        // Example: "ConfigVersion = 92" has '=' at index 14, the rest trims to
                        // "92", and the method returns 92.
                        if (eq >= 0 && int.TryParse(line.Substring(eq + 1).Trim(), out int v))
                        {
                            return v;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Read errors are swallowed above, so an unreadable file is treated like a file with
            // no version and is refreshed.
            return -1;
        }

        /// <summary>
        /// Order matters here: sync the file, bind the version key, build the module list, then
        /// initialize in list order.
        /// </summary>
        public void Awake()
        {
            // 第一步：在任何角色模块绑自己配置之前，先把旧版本格式的配置文件清空重新生成，
            // 所以必须放在 Awake 最开始。
            SyncConfigFile();

            // 登记版本号这一项（下次启动时用来判断版本对不对）。
            Config.Bind(
                ConfigVersionSection, ConfigVersionKey, ConfigVersion,
                "配置文件版本号。模组升级后如果这里和内置版本号对不上，旧配置会被备份成 .cfg.bak 并用新默认值重新生成。\n一般不用手动改。");

            // 按顺序注册各角色模块。

            BanditSmokeBombSpeed.BanditModule bandit = new BanditSmokeBombSpeed.BanditModule();
            // Each module instance is created once and captured by the lambdas. Init defers the
            // call until the loop below. Tick is bound to that same instance.
            _modules.Add(new Module
            {
                Name = "盗贼",
                Init = () => bandit.Init(Config, Logger),
                Tick = bandit.Tick,
            });

            CalveVel.ArtificerModule artificer = new CalveVel.ArtificerModule();
            _modules.Add(new Module
            {
                Name = "工匠",
                Init = () => artificer.Init(Config, Logger),
                Tick = artificer.Tick,
            });

            SparkleCaptainTweaks.CaptainModule captain = new SparkleCaptainTweaks.CaptainModule();
            _modules.Add(new Module
            {
                Name = "船长",
                Init = () => captain.Init(Config, Logger),
                Tick = captain.Tick,
            });

            SparkleCommandoTweaks.CommandoModule commando = new SparkleCommandoTweaks.CommandoModule();
            _modules.Add(new Module
            {
                Name = "突击队员",
                Init = () => commando.Init(Config, Logger),
                Tick = commando.Tick,
            });

            ObraRen.EngineerModule engineer = new ObraRen.EngineerModule();
            _modules.Add(new Module
            {
                Name = "工程师",
                Init = () => engineer.Init(Config, Logger),
                Tick = engineer.Tick,
            });

            BrareVex.HuntressModule huntress = new BrareVex.HuntressModule();
            _modules.Add(new Module
            {
                Name = "女猎人",
                Init = () => huntress.Init(Config, Logger),
                Tick = huntress.Tick,
            });

            SparkleLoaderTweaks.LoaderModule loader = new SparkleLoaderTweaks.LoaderModule();
            _modules.Add(new Module
            {
                Name = "装卸工",
                Init = () => loader.Init(Config, Logger),
                Tick = loader.Tick,
            });

            SelbeRio.MercModule merc = new SelbeRio.MercModule();
            _modules.Add(new Module
            {
                Name = "雇佣兵",
                Init = () => merc.Init(Config, Logger),
                Tick = merc.Tick,
            });

            // This is the only registered module given a FixedTick, so FixedUpdate currently calls
            // into this module alone.
            SolbeVan.RailgunnerModule railgunner = new SolbeVan.RailgunnerModule();
            _modules.Add(new Module
            {
                Name = "磁轨炮手",
                Init = () => railgunner.Init(Config, Logger),
                Tick = railgunner.Tick,
                FixedTick = railgunner.FixedTick,
            });

            MidaRo.RexModule rex = new MidaRo.RexModule();
            _modules.Add(new Module
            {
                Name = "雷克斯",
                Init = () => rex.Init(Config, Logger),
                Tick = rex.Tick,
            });

            LorviTo.VoidFiendModule voidFiend = new LorviTo.VoidFiendModule();
            _modules.Add(new Module
            {
                Name = "虚空恶鬼",
                Init = () => voidFiend.Init(Config, Logger),
                Tick = voidFiend.Tick,
            });

            // No Tick is set, so Update skips this entry through its null check. The same holds
            // for every other entry registered with Init alone.
            SelsaNex.AcridModule acrid = new SelsaNex.AcridModule();
            _modules.Add(new Module
            {
                Name = "毒狗",
                Init = () => acrid.Init(Config, Logger),
            });

            QualaRia.ToolbotModule toolbot = new QualaRia.ToolbotModule();
            _modules.Add(new Module
            {
                Name = "多功能枪兵",
                Init = () => toolbot.Init(Config, Logger),
                Tick = toolbot.Tick,
            });

            ValvaRen.SeekerModule seeker = new ValvaRen.SeekerModule();
            _modules.Add(new Module
            {
                Name = "探寻者",
                Init = () => seeker.Init(Config, Logger),
            });

            NorneTec.FalseSonModule falseSon = new NorneTec.FalseSonModule();
            _modules.Add(new Module
            {
                Name = "虚假子嗣",
                Init = () => falseSon.Init(Config, Logger),
                Tick = falseSon.Tick,
            });

            BelvoLia.OperatorModule operatorModule = new BelvoLia.OperatorModule();
            _modules.Add(new Module
            {
                Name = "操作员",
                Init = () => operatorModule.Init(Config, Logger),
                Tick = operatorModule.Tick,
            });

            ZenlaLin.ChefModule chef = new ZenlaLin.ChefModule();
            _modules.Add(new Module
            {
                Name = "厨师",
                Init = () => chef.Init(Config, Logger),
            });

            EvveTor.DrifterModule drifter = new EvveTor.DrifterModule();
            _modules.Add(new Module
            {
                Name = "拾荒者",
                Init = () => drifter.Init(Config, Logger),
                Tick = drifter.Tick,
            });

            WelreVex.AcolyteModule acolyte = new WelreVex.AcolyteModule();
            _modules.Add(new Module
            {
                Name = "侍僧",
                Init = () => acolyte.Init(Config, Logger),
                Tick = acolyte.Tick,
            });

            RenroVia.EnforcerModule enforcer = new RenroVia.EnforcerModule();
            _modules.Add(new Module
            {
                Name = "执行者",
                Init = () => enforcer.Init(Config, Logger),
                Tick = enforcer.Tick,
            });

            // ---- 通用模块（伤害区域攻速 + 自伤护甲）----
            // 这两个不属于某个角色，只需要初始化，没有每帧逻辑。

            _modules.Add(new Module
            {
                Name = "伤害区域攻速",
                Init = () => RallaTra.Shared.ZoneAttackSpeed.Init(Config, Logger),
            });

            _modules.Add(new Module
            {
                Name = "自伤护甲",
                Init = () => RallaTra.Shared.SelfDamageRespectsArmor.Init(Config, Logger),
            });

            // ---- 技能说明文本 ----
            _modules.Add(new Module
            {
                Name = "技能说明文本",
                Init = () => RallaTra.SkillText.SkillTextModule.Init(Config, Logger),
            });

            // 按顺序初始化。
            // 单个模块初始化抛异常时只停掉那个模块，别的模块照常加载。
            for (int i = 0; i < _modules.Count; i++)
            {
                // A module that throws here is marked dead, so Update and FixedUpdate never call
                // it. Modules later in the list still initialize.
                Module m = _modules[i];
                try
                {
                    m.Init();
                }
                catch (Exception ex)
                {
                    m.Alive = false;
                    Logger.LogError($"RallaTra：「{m.Name}」初始化时抛异常，已停掉该角色模块 —— {ex.GetType().Name} {ex.Message}");
                }
            }

            // The count covers every registered entry, including the shared and text modules and
            // any that failed to initialize.
            Logger.LogInfo($"RallaTra v{PluginVersion} 已加载（共 {_modules.Count} 个角色模块）。");
        }

        public void Update()
        {
            for (int i = 0; i < _modules.Count; i++)
            {
                Module m = _modules[i];
                // A null Tick and a dead module are skipped the same way, without logging.
                if (!m.Alive || m.Tick == null)
                {
                    continue;
                }

                try
                {
                    m.Tick();
                }
                catch (Exception ex)
                {
                    // Nothing ever sets Alive back to true, so one exception disables this
                    // module's Tick and FixedTick until the game restarts.
                    m.Alive = false;
                    Logger.LogError($"RallaTra：「{m.Name}」每帧逻辑抛异常，已停掉该角色模块 —— {ex.GetType().Name} {ex.Message}");
                }
            }
        }

        public void FixedUpdate()
        {
            for (int i = 0; i < _modules.Count; i++)
            {
                Module m = _modules[i];
                if (!m.Alive || m.FixedTick == null)
                {
                    continue;
                }

                try
                {
                    // Runs on the same wrapper list and with the same rules as Update. A
                    // physics-frame exception also stops that module's per-frame Tick, because
                    // both share one Alive flag.
                    m.FixedTick();
                }
                catch (Exception ex)
                {
                    m.Alive = false;
                    Logger.LogError($"RallaTra：「{m.Name}」物理帧逻辑抛异常，已停掉该角色模块 —— {ex.GetType().Name} {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Filled only in Awake and read by index in all three loops, so registration order is also
        /// the call order each frame.
        /// </summary>
        private readonly List<Module> _modules = new List<Module>();

        /// <summary>把一个角色模块包成统一的初始化／每帧／物理帧／异常隔离调度单元。</summary>
        private class Module
        {
            public string Name;
            public Action Init;
            public Action Tick;          // 可为 null（只需要初始化的模块）
            public Action FixedTick;     // 可为 null
            /// <summary>
            /// Shared by Init, Tick and FixedTick: one failure anywhere stops all three.
            /// </summary>
            public bool Alive = true;    // 初始化或运行抛异常后就停掉，不再调度
        }
    }
}
