// Stand-in for the generated hooks (On.RoR2.BulletAttack): `+=` adds a hook that runs around the
// stand-in RoR2.BulletAttack method when it is called (the hook gets orig and calls it or not), `-=`
// removes it. The newest hook runs outermost.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);

        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);

        private static readonly List<hook_Fire> FireHooks = new List<hook_Fire>();

        public static event hook_Fire Fire
        {
            add => FireHooks.Add(value);
            remove => FireHooks.Remove(value);
        }

        /// <summary>Runs the method's body inside its hooks.</summary>
        internal static void CallFire(orig_Fire body, global::RoR2.BulletAttack self)
        {
            orig_Fire call = body;
            foreach (hook_Fire hook in FireHooks.ToArray())
            {
                orig_Fire inner = call;
                call = s => hook(inner, s);
            }
            call(self);
        }
    }
}
