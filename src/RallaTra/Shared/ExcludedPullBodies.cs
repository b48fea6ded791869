/*
 * Tells whether a body is on a fixed exclusion list by comparing its name after any "(Clone)"
 * suffix and surrounding spaces are removed.
 */
using RoR2;

namespace RallaTra.Shared
{
	// 吸附 / 减速类效果统一的排除名单：名单里的敌人保持原版，不被拉、不被减速。
	// 按 body 名字（去掉 "(Clone)"）匹配，和各模块认角色的方式一样。
	internal static class ExcludedPullBodies
	{
		// 石巨人排除（暴风猛击等的说明里写明）。
		private static readonly string[] ExcludedBodyNames =
		{
			"GolemBody",
		};

		/// <summary>null 返回 false（有调用方在判空之前就先问这里）。</summary>
		public static bool IsExcluded(CharacterBody body)
		{
			if (body == null) return false;
			string name = body.name;
			if (string.IsNullOrEmpty(name)) return false;
			// "GolemBody(Clone)" becomes "GolemBody"; the comparison after that is exact and
			// case-sensitive.
			int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
			if (clone >= 0) name = name.Substring(0, clone);
			name = name.Trim();
			foreach (string excluded in ExcludedBodyNames)
			{
				if (name == excluded) return true;
			}
			return false;
		}
	}
}
