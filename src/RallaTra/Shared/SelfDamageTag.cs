namespace RallaTra.Shared
{
	// 「正在结算技能自伤」标记：SelfDamageRespectsArmor 在结算技能自伤时置 true，结算完（含异常）清回 false。
	// 其他模块（如 MidaRo/RexSelfHarm）据此直接认定这一下是技能自伤。
	internal static class SelfDamageTag
	{
		public static bool Active { get; internal set; }
	}
}
