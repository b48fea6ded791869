/*
 * Starts a BepInEx plugin that first replaces an outdated config file, then starts a fixed list of
 * per-character modules and drives their per-frame and physics-frame callbacks. Awake calls
 * SyncConfigFile before binding anything, so a cfg whose stored ConfigVersion differs from the
 * constant is backed up, cleared from memory and deleted. Awake then binds the version key and
 * wraps each module's Init, Tick and FixedTick delegates in a Module record. Init runs in list
 * order. Update and FixedUpdate walk the same list, and any delegate that throws clears that
 * record's Alive flag, so none of its callbacks run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace RallaTra
{
    /// <summary>
    /// BepInEx will not load the plugin unless the hard dependency is present. The soft one only
    /// makes this plugin load after content management when that is installed.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.SoftDependency)]
    public class RallaTraPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.obbenor.rallatra";
        public const string PluginName = "RallaTra";
        public const string PluginVersion = "1.0.20";

        // 配置版本号：以后各个模块要新增/改名/删配置项，就把这个数加一。
        // 启动时检查 cfg 里存的版本号和它对不上 —— 那就说明是装了新版之后留下的旧 cfg
        // （旧 cfg 里带着被这版改掉/删掉的键名，照读下去很可能把错的值读进来，而且刷不掉），
        // 这种情况下把旧 cfg 备份成 .cfg.bak 然后删掉，由 BepInEx 用这版的默认值重新生成一份。
        // 这样模组作者就不用叫玩家手删 cfg 了；玩家想找回之前自己调过的值，去那个 .bak 里 copy 回来就行。
        public const int ConfigVersion = 4;
        /// <summary>
        /// The section and key are shared by the Bind call in Awake and the plain-text scan in
        /// ReadVersionFromDisk. The scan matches only the key, not the section.
        /// </summary>
        private const string ConfigVersionSection = "General";
        private const string ConfigVersionKey = "ConfigVersion";

        /// <summary>
        /// Returns early in two cases: when there is no file to check, and when the stored number
        /// equals ConfigVersion. For example, a cfg with no version line reads as -1, which differs
        /// from 4, so it is regenerated.
        /// </summary>
        private void SyncConfigFile()
        {
            string path = Config.ConfigFilePath;
            bool exists;
            try
            {
                // The empty-path test and the try keep a bad path from throwing out of Awake;
                // either case counts as no file.
                exists = !string.IsNullOrEmpty(path) && File.Exists(path);
            }
            catch (Exception)
            {
                exists = false;
            }
            if (!exists) return; // 第一次启动：BepInEx 还没写出 cfg，等 Awake 里 Bind 的时候就会按这版默认值生成
            int onDisk = ReadVersionFromDisk(path);
            if (onDisk == ConfigVersion) return;

            // 版本对不上 —— 这就是旧 cfg（没有版本号 / 版本更老）。备份 → 清内存里的 → 删盘上的。
            string backup = path + ".bak";
            // Passing true overwrites an existing .bak from an earlier upgrade. A failed copy only
            // logs a warning, and deletion still goes ahead.
            try { File.Copy(path, backup, true); }
            catch (Exception copyEx) { Logger.LogWarning("RallaTra：备份旧配置文件失败（" + copyEx.Message + "），仍会继续覆盖。"); }
            try { Config.Clear(); } // 把 BepInEx 从旧版里读进内存的值清掉，免得它把旧 cfg 又写回盘上
            catch (Exception clearEx) { Logger.LogWarning("RallaTra：清空内存配置失败（" + clearEx.Message + "），可能有旧值残留。"); }
            // If deletion fails, the method returns without the final notice, and the old file
            // stays on disk.
            try { File.Delete(path); }
            catch (Exception delEx) { Logger.LogWarning("RallaTra：删除旧配置文件失败（" + delEx.Message + "），配置可能没更新。"); return; }

            // A negative onDisk can only be ReadVersionFromDisk's -1, meaning no parsable version
            // line was found.
            Logger.LogWarning("RallaTra：配置文件是旧版本（" + (onDisk < 0 ? "没有版本号" : "版本 " + onDisk) +
                "），已用当前版本 " + ConfigVersion + " 的默认值重新生成。旧文件备份在 " + backup + "（想找回以前的设置就从那里 copy）。");
        }

        // 从盘上的 cfg 里读出配置版本号；读不到 / 没有就返回 -1（ = 当作旧版处理 ）
        private static int ReadVersionFromDisk(string path)
        {
            // Returns the first value that parses, taking the text after the first '=' of a
            // trimmed line that begins with the key. For example, "ConfigVersion = 3" gives " 3",
            // which trims to 3. A matching line that does not parse is skipped, and the scan goes
            // on. Any I/O exception falls through to -1, so unreadable files are treated as old.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return -1;
                foreach (string line in File.ReadAllLines(path))
                {
                    string l = line.Trim();
                    if (l.StartsWith(ConfigVersionKey))
                    {
                        int eq = l.IndexOf('=');
                        if (eq >= 0 && int.TryParse(l.Substring(eq + 1).Trim(), out int v)) return v;
                    }
                }
            }
            catch (Exception) { /* 读 cfg 失败就当没有，会走「重新生成」那条路 */ }
            return -1;
        }

        // 各角色的功能模块。
        // 顺序就是下面 _modules.Add 的顺序；某个模块的 Init 出错会被隔离住，照样不影响其他模块。
        private readonly List<Module> _modules = new List<Module>();

        /// <summary>
        /// Tick and FixedTick may be null for modules without per-frame or physics work. Alive
        /// starts true and is cleared the first time any of the three delegates throws.
        /// </summary>
        private class Module
        {
            public string Name;
            public Action Init;
            public Action Tick;
            public Action FixedTick;
            public bool Alive = true;
        }

        public void Awake()
        {
            SyncConfigFile(); // 启动时若盘上是旧版 cfg，先备份 + 重新生成，免得它的旧键名把错值读进来（见上面 ConfigVersion 注释）
            // Binding after the sync means a regenerated file gets the current number as its
            // default, while a matching file keeps its stored value.
            Config.Bind(ConfigVersionSection, ConfigVersionKey, ConfigVersion,
                "配置文件版本号。模组升级后如果这里和内置版本号对不上，旧配置会被备份成 .cfg.bak 并用新默认值重新生成。\n一般不用手动改。");
            var bandit = new BanditSmokeBombSpeed.BanditModule();
            // Init is a lambda because it needs Config and Logger. Tick is a method group bound to
            // the same instance, so both act on one module object.
            _modules.Add(new Module { Name = "盗贼", Init = () => bandit.Init(Config, Logger), Tick = bandit.Tick });
            var artificer = new CalveVel.ArtificerModule();
            _modules.Add(new Module { Name = "工匠", Init = () => artificer.Init(Config, Logger), Tick = artificer.Tick });
            var captain = new SparkleCaptainTweaks.CaptainModule();
            _modules.Add(new Module { Name = "船长", Init = () => captain.Init(Config, Logger), Tick = captain.Tick });
            var commando = new SparkleCommandoTweaks.CommandoModule();
            _modules.Add(new Module { Name = "突击队员", Init = () => commando.Init(Config, Logger), Tick = commando.Tick });
            var engineer = new ObraRen.EngineerModule();
            _modules.Add(new Module { Name = "工程师", Init = () => engineer.Init(Config, Logger), Tick = engineer.Tick });
            var huntress = new BrareVex.HuntressModule();
            _modules.Add(new Module { Name = "女猎人", Init = () => huntress.Init(Config, Logger), Tick = huntress.Tick });
            var loader = new SparkleLoaderTweaks.LoaderModule();
            _modules.Add(new Module { Name = "装卸工", Init = () => loader.Init(Config, Logger), Tick = loader.Tick });
            var merc = new SelbeRio.MercModule();
            _modules.Add(new Module { Name = "雇佣兵", Init = () => merc.Init(Config, Logger), Tick = merc.Tick });
            // FixedTick 在 FixedUpdate 里跑，和物理帧同拍。
            var railgunner = new SolbeVan.RailgunnerModule();
            // This is the only entry that supplies FixedTick.
            _modules.Add(new Module { Name = "磁轨炮手", Init = () => railgunner.Init(Config, Logger), Tick = railgunner.Tick, FixedTick = railgunner.FixedTick });
            var rex = new MidaRo.RexModule();
            _modules.Add(new Module { Name = "雷克斯", Init = () => rex.Init(Config, Logger) });
            var voidFiend = new LorviTo.VoidFiendModule();
            _modules.Add(new Module { Name = "虚空恶鬼", Init = () => voidFiend.Init(Config, Logger) });
            var acrid = new SelsaNex.AcridModule();
            _modules.Add(new Module { Name = "毒狗", Init = () => acrid.Init(Config, Logger) });
            var toolbot = new QualaRia.ToolbotModule();
            _modules.Add(new Module { Name = "多功能枪兵", Init = () => toolbot.Init(Config, Logger) });
            var seeker = new ValvaRen.SeekerModule();
            _modules.Add(new Module { Name = "探寻者", Init = () => seeker.Init(Config, Logger) });
            var falseSon = new NorneTec.FalseSonModule();
            _modules.Add(new Module { Name = "虚假子嗣", Init = () => falseSon.Init(Config, Logger) });
            var operatorModule = new BelvoLia.OperatorModule();
            _modules.Add(new Module { Name = "操作员", Init = () => operatorModule.Init(Config, Logger) });
            var chef = new ZenlaLin.ChefModule();
            _modules.Add(new Module { Name = "厨师", Init = () => chef.Init(Config, Logger) });
            var drifter = new EvveTor.DrifterModule();
            _modules.Add(new Module { Name = "拾荒者", Init = () => drifter.Init(Config, Logger), Tick = drifter.Tick });
            // 全角色技能说明文本（跨角色通用）
            _modules.Add(new Module { Name = "技能说明文本", Init = () => RallaTra.SkillText.SkillTextModule.Init(Config, Logger) });

            // 每个模块的 Init 都包在自己的 try 里：出错就把那个模块记成"不运行"，其余照常 —— 省得因为某个角色的一个钩子坏了就整个 dll 加载不起来。
            for (int i = 0; i < _modules.Count; i++)
            {
                // A module whose Init threw is marked dead here, so Update and FixedUpdate skip it
                // from the first frame.
                Module m = _modules[i];
                try { m.Init(); }
                catch (Exception e) { m.Alive = false; Logger.LogError("RallaTra：「" + m.Name + "」初始化时抛异常，已停掉该角色模块 —— " + e.GetType().Name + " " + e.Message); }
            }
            // The count includes modules that failed Init, as well as the skill-text entry.
            Logger.LogInfo("RallaTra v" + PluginVersion + " 已加载（共 " + _modules.Count + " 个角色模块）。");
        }

        public void Update()
        {
            // Runs once per rendered frame. A throwing Tick also disables that module's FixedTick,
            // because both share the same Alive flag.
            for (int i = 0; i < _modules.Count; i++)
            {
                Module m = _modules[i];
                if (!m.Alive || m.Tick == null) continue;
                try { m.Tick(); }
                catch (Exception e) { m.Alive = false; Logger.LogError("RallaTra：「" + m.Name + "」每帧逻辑抛异常，已停掉该角色模块 —— " + e.GetType().Name + " " + e.Message); }
            }
        }

        public void FixedUpdate()
        {
            // Runs at the physics rate, which can be more or less often than Update. Only entries
            // with a non-null FixedTick do any work here.
            for (int i = 0; i < _modules.Count; i++)
            {
                Module m = _modules[i];
                if (!m.Alive || m.FixedTick == null) continue;
                try { m.FixedTick(); }
                catch (Exception e) { m.Alive = false; Logger.LogError("RallaTra：「" + m.Name + "」物理帧逻辑抛异常，已停掉该角色模块 —— " + e.GetType().Name + " " + e.Message); }
            }
        }
    }
}
