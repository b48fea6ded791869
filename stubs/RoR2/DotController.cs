// Stand-in for the game (RoR2.DotController): damage-over-time effects on a body. Bleed is index 1,
// as the code names it.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Stacks are only stored here: nothing deals their damage or expires them, unlike the game,
    /// whose DotController hurts the victim on each type's interval and drops a stack when its
    /// timer runs out.
    /// </summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed = 1,
            SuperBleed,
            LunarRuin,
            Blight,
            Burn,
            Fracture,
        }

        public class DotDef
        {
            public float interval = 0.2f;
            public bool resetTimerOnAdd;
        }

        private static DotDef[] dotDefs;

        private static readonly int DotCount = System.Linq.Enumerable.Max((int[])System.Enum.GetValues(typeof(DotIndex))) + 1;

        /// <summary>Per-type tick countdowns of this controller.</summary>
        private float[] dotTimers = new float[DotCount];

        /// <summary>Builds one DotDef per DotIndex.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InitDotCatalog()
        {
            // Every type gets the same default DotDef here, unlike the game's catalog of per-type
            // settings.
            dotDefs = new DotDef[DotCount];
            for (int i = 0; i < dotDefs.Length; i++) dotDefs[i] = new DotDef();
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damageMultiplier;
            public float? totalDamage;
        }

        public List<DotStack> dotStackList = new List<DotStack>();

        /// <summary>The victim's DotController, or null when it has none.</summary>
        public static DotController FindDotController(GameObject victimObject) => victimObject != null ? victimObject.GetComponent<DotController>() : null;

        /// <summary>Puts one stack of the DoT on the victim (adding its DotController if it has none).</summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier)
        {
            if (victimObject == null) return;
            DotController controller = FindDotController(victimObject) ?? victimObject.AddComponent<DotController>();
            controller.AddDot(attackerObject, duration, dotIndex, damageMultiplier);
        }

        /// <summary>Adds one stack; a DotDef with resetTimerOnAdd restarts that type's tick countdown.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddDot(GameObject attackerObject, float duration, DotIndex dotIndex, float damageMultiplier)
        {
            if (dotIndex == DotIndex.None) return;
            dotStackList.Add(new DotStack { dotIndex = dotIndex, attackerObject = attackerObject, timer = duration, totalDuration = duration, damageMultiplier = damageMultiplier });
            if (dotDefs == null) InitDotCatalog();
            DotDef def = dotDefs[(int)dotIndex];
            if (def.resetTimerOnAdd) dotTimers[(int)dotIndex] = def.interval;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            InflictDot(inflictDotInfo.victimObject, inflictDotInfo.attackerObject, null, inflictDotInfo.dotIndex, inflictDotInfo.duration, inflictDotInfo.damageMultiplier);
            // The stack just added keeps the info's total damage.
            DotController controller = FindDotController(inflictDotInfo.victimObject);
            if (controller != null && controller.dotStackList.Count > 0) controller.dotStackList[controller.dotStackList.Count - 1].totalDamage = inflictDotInfo.totalDamage;
        }

        /// <summary>
        /// maxStacksFromAttacker is ignored here, while the game limits how many stacks one
        /// attacker keeps on the victim.
        /// </summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier, uint? maxStacksFromAttacker)
        {
            InflictDot(victimObject, attackerObject, hitHurtBox, dotIndex, duration, damageMultiplier);
        }

        public void RemoveDotStackAtServer(int i) => dotStackList.RemoveAt(i);
    }
}
