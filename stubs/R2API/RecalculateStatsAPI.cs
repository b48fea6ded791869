// Replacement for a modding library (R2API.RecalculateStatsAPI): the game stand-in's
// CharacterBody.RecalculateStats raises GetStatCoefficients for each body and applies every field
// a handler sets to the stat it names.
namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(RoR2.CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float healthMultAdd;
            public float baseHealthAdd;
            public float healthTotalMult = 1f;
            public float baseRegenAdd;
            public float regenMultAdd;
            public float baseMoveSpeedAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
            public float baseDamageAdd;
            public float damageMultAdd;
            public float baseAttackSpeedAdd;
            public float attackSpeedMultAdd;
            public float attackSpeedReductionMultAdd;
            public float critAdd;
            public float armorAdd;
        }

        internal static StatHookEventArgs Raise(RoR2.CharacterBody body)
        {
            StatHookEventArgs args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
