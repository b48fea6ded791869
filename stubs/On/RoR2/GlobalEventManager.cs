// Stand-in for the generated hooks (On.RoR2.GlobalEventManager): `+=` adds a hook that runs around
// the stand-in RoR2.GlobalEventManager method when it is called (the hook gets orig and calls it or
// not), `-=` removes it. The newest hook runs outermost.
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, GameObject victim);

        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, GameObject victim);

        private static readonly List<hook_OnHitEnemy> OnHitEnemyHooks = new List<hook_OnHitEnemy>();

        public static event hook_OnHitEnemy OnHitEnemy
        {
            add => OnHitEnemyHooks.Add(value);
            remove => OnHitEnemyHooks.Remove(value);
        }

        /// <summary>Runs the method's body inside its hooks.</summary>
        internal static void CallOnHitEnemy(orig_OnHitEnemy body, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, GameObject victim)
        {
            orig_OnHitEnemy call = body;
            foreach (hook_OnHitEnemy hook in OnHitEnemyHooks.ToArray())
            {
                orig_OnHitEnemy inner = call;
                call = (s, d, v) => hook(inner, s, d, v);
            }
            call(self, damageInfo, victim);
        }
    }
}
