/*
 * Registers a fixed list of language tokens and their Chinese display strings with the R2API
 * LanguageAPI when Init runs.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;

namespace RallaTra.SkillText
{
	// 技能说明文本（模块 SkillTextModule）：登记各角色模块挂到技能上、或用 Language.GetString 去读、
	// 但没有别处登记的语言 token。每段文本按对应改动的默认值写。
	internal static class SkillTextModule
	{
		/// <summary>
		/// Each row is a pair: index 0 is the token and index 1 is the text, which may use style
		/// tags such as cIsDamage. The strings are constants, so changing a related config value
		/// does not change what they say.
		/// </summary>
		private static readonly string[][] Texts =
		{
			new[] { "KEYWORD_RAPID", "<style=cKeywordName>急速</style><style=cSub>攻击速度同样加快这个技能的充能。</style>" },
			new[] { "SST_TREEBOT_SEEDBARRAGE_DESC", "发射一枚迫击炮弹，造成<style=cIsDamage>当前生命值 75%</style>的伤害。消耗<style=cIsHealth>最大生命值的 25%</style>。" },
			new[] { "SST_TREEBOT_BRAMBLEVOLLEY_DESC", "发出一道音爆，造成 <style=cIsDamage>原版 ×1.5</style> 的伤害并<style=cIsUtility>击退</style>敌人；自身的水平反冲速度 <style=cIsUtility>×1.25</style>。" },
			new[] { "SST_TREEBOT_DRILL_DESC", "向目标区域连续钻击，持续造成伤害。<style=cIsDamage>攻击速度越高，跳伤害越频繁</style>。" },
			new[] { "SST_TREEBOT_PROLIFERATION_DESC", "<style=cIsUtility>灵巧</style>。放出一朵花，每 <style=cIsDamage>1.2 秒</style>（随攻击速度缩短）向 60 米内的敌人发射一轮「命令：注射」三连发。传送到花的位置后<style=cIsUtility>隐身 3 秒</style>。冷却 12 秒。" },
			new[] { "SST_TREEBOT_HARVEST_DESC", "发射一枚种子，造成 <style=cIsDamage>330%</style> 伤害并使敌人<style=cIsHealing>结果</style>：永久<style=cIsDamage>弱化</style>，每 0.5 秒受到 <style=cIsDamage>50%</style> 伤害，并为你<style=cIsHealing>治疗该伤害的 50%</style>。后摇减半，射弹速度 ×3。" },
			new[] { "SST_DRIFTER_PASSIVE_PANDORA_NAME", "潘多拉" },
			new[] { "SST_DRIFTER_PASSIVE_PANDORA_DESC", "某一稀有度的<style=cIsUtility>物品碎片</style>多于同稀有度的<style=cIsUtility>临时物品</style>时，从本局掉落表补一件该稀有度的随机临时物品。" },
			new[] { "HUNTRESS_PASSIVE_NAME", "老练" },
			new[] { "HUNTRESS_PASSIVE_DESCRIPTION", "每一级玩家等级提供 <style=cIsDamage>+1% 攻击速度</style>和 <style=cIsDamage>+1% 暴击几率</style>，另加 4 级（等级 1 时 5%，等级 21 时 25%）。" },
		};

		public static void Init(ConfigFile config, ManualLogSource log)
		{
			// Every row is added on each Init call with no config check; the count in the log is
			// the number of rows.
			foreach (string[] text in Texts)
			{
				LanguageAPI.Add(text[0], text[1]);
			}
			log.Log(LogLevel.Message, "技能说明文本模块已加载：登记了 " + Texts.Length + " 条说明文本。");
		}
	}
}
