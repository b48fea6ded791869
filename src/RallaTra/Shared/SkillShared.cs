/*
 * Provides helpers that other modules use on skills. GetBody reads the private "outer" field of an
 * entity state by reflection and returns the CharacterBody on that state machine's GameObject.
 * FindSkillDef looks up a SkillDef in the skill catalog by its name token. ApplyRapid and
 * AddKeyword change a SkillDef in place and report whether they changed anything. They add a
 * keyword by copying the old token array into a new one that is one slot longer.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RallaTra.Shared;
using UnityEngine;

namespace RallaTra.Shared
{
	// 跨模块共用的 API。
	internal static class SkillShared
	{
		/// <summary>
		/// Resolved once when the class loads. If the field is not found, GetBody returns null on
		/// every call.
		/// </summary>
		private static readonly System.Reflection.FieldInfo OuterField =
			AccessTools.Field(typeof(EntityStates.EntityState), "outer");

		public const string RapidKeywordToken = "KEYWORD_RAPID";
		public const string HeavyKeywordToken = "KEYWORD_HEAVY";

		/// <summary>
		/// Returns null at the first broken link: a null state, a missing field, a value that is
		/// not an EntityStateMachine, or no GameObject.
		/// </summary>
		public static CharacterBody GetBody(object state)
		{
			if (state == null || OuterField == null) return null;
			EntityStateMachine machine = OuterField.GetValue(state) as EntityStateMachine;
			if (machine == null) return null;
			GameObject go = machine.gameObject;
			if (go == null) return null;
			return go.GetComponent<CharacterBody>();
		}

		public static float CurrentHealth(CharacterBody body)
		{
			// Returns -1 so callers can tell a missing body or health component apart from a body
			// at zero health.
			if (body == null || body.healthComponent == null) return -1f;
			return body.healthComponent.health;
		}

		public static SkillDef FindSkillDef(string nameToken)
		{
			if (string.IsNullOrEmpty(nameToken) || SkillCatalog.allSkillDefs == null) return null;
			// Scans the catalog in order and returns the first exact ordinal match, so any later
			// defs with the same token are never returned.
			foreach (SkillDef def in SkillCatalog.allSkillDefs)
			{
				if (def != null && def.skillNameToken == nameToken) return def;
			}
			return null;
		}

		/// <summary>
		/// Makes three independent checks and sets the flag for each one it changes. Once all three
		/// are already in place, a repeat call returns false. The multiplier is replaced only when
		/// it is zero or negative, so a positive value that is already set is kept.
		/// </summary>
		public static bool ApplyRapid(SkillDef def)
		{
			if (def == null) return false;
			bool changed = false;
			if (!def.attackSpeedBuffsRestockSpeed)
			{
				def.attackSpeedBuffsRestockSpeed = true;
				changed = true;
			}
			if (def.attackSpeedBuffsRestockSpeed_Multiplier <= 0f)
			{
				def.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
				changed = true;
			}
			if (!HasKeyword(def))
			{
				// For example, ["A","B"] becomes ["A","B","KEYWORD_RAPID"]. A null array is
				// treated as empty and becomes a single-entry array.
				string[] oldTokens = def.keywordTokens;
				int oldCount = oldTokens != null ? oldTokens.Length : 0;
				string[] tokens = new string[oldCount + 1];
				for (int i = 0; i < oldCount; i++) tokens[i] = oldTokens[i];
				tokens[oldCount] = RapidKeywordToken;
				def.keywordTokens = tokens;
				changed = true;
			}
			return changed;
		}

		public static bool AddKeyword(SkillDef def, string token)
		{
			// Returns false for a null def, an empty token, or a token that is already present.
			// Unlike ApplyRapid, it never touches the restock settings.
			if (def == null || string.IsNullOrEmpty(token)) return false;
			string[] oldTokens = def.keywordTokens;
			int oldCount = oldTokens != null ? oldTokens.Length : 0;
			for (int i = 0; i < oldCount; i++)
			{
				if (oldTokens[i] == token) return false;
			}
			string[] tokens = new string[oldCount + 1];
			for (int i = 0; i < oldCount; i++) tokens[i] = oldTokens[i];
			tokens[oldCount] = token;
			def.keywordTokens = tokens;
			return true;
		}

		/// <summary>
		/// Checks only for the rapid token, and only ApplyRapid calls it.
		/// </summary>
		private static bool HasKeyword(SkillDef def)
		{
			string[] tokens = def.keywordTokens;
			if (tokens == null) return false;
			foreach (string t in tokens)
			{
				if (t == RapidKeywordToken) return true;
			}
			return false;
		}
	}
}
