// Stand-in for the game (RoR2.GlobalEventManager).
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        /// <summary>The buff that spares its body fall damage (a BuffDef of that name, in the BuffCatalog).</summary>
        public static BuffDef IgnoreFallDamage = BuffCatalog.Register(NamedBuff(nameof(IgnoreFallDamage)));

        private static BuffDef NamedBuff(string name)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            return def;
        }

        /// <summary>The fall-damage check. Nothing in the stand-in makes a body immune; patches do.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsImmuneToFallDamage(CharacterBody body)
        {
            return false;
        }

        /// <summary>How much faster than safe a body hit the ground (all of the impact speed in the stand-in).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static float CalculateImpactOverspeed(float impactSpeed, CharacterBody characterBody)
        {
            return impactSpeed;
        }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>A hit landed: runs through the On.RoR2.GlobalEventManager.OnHitEnemy hooks to ProcessHitEnemy.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            global::On.RoR2.GlobalEventManager.CallOnHitEnemy((self, d, v) => self.ProcessHitEnemy(d, v), this, damageInfo, victim);
        }

        /// <summary>The on-hit effects: a crit carrying SuperBleedOnCrit bleeds the victim (SuperBleed, 15 s × procCoefficient).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo.crit && (damageInfo.damageType.damageType & DamageType.SuperBleedOnCrit) != 0)
            {
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, DotController.DotIndex.SuperBleed, 15f * damageInfo.procCoefficient, 1f);
            }
            // A hit carrying IgniteOnHit burns the victim (a Burn DoT of 50% of the hit).
            if ((damageInfo.damageType.damageType & DamageType.IgniteOnHit) != 0)
            {
                InflictDotInfo burn = new InflictDotInfo { victimObject = victim, attackerObject = damageInfo.attacker, dotIndex = DotController.DotIndex.Burn, damageMultiplier = 0.5f };
                DotController.InflictDot(ref burn);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        /// <summary>An interaction began: the interactor's on-interaction item effects (none in the stand-in).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor interactor, IInteractable interactable, GameObject interactableObject)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnCharacterDeath(DamageReport damageReport)
        {
        }

        /// <summary>The on-kill item effects of a death (the stand-in has no items that react).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TriggerCharacterDeathProc(DamageReport damageReport)
        {
        }

        public static class CommonAssets
        {
            public static GameObject wightLauncher;
        }
    }
}
