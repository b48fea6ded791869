// Stand-in for the game (RoR2.DotController): damage-over-time effects on a body.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            SuperBleed,
            LunarRuin,
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damageMultiplier;
        }

        public List<DotStack> dotStackList = new List<DotStack>();

        /// <summary>The victim's DotController, or null when it has none.</summary>
        public static DotController FindDotController(GameObject victimObject) => victimObject != null ? victimObject.GetComponent<DotController>() : null;

        /// <summary>Puts one stack of the DoT on the victim (adding its DotController if it has none).</summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier)
        {
            if (victimObject == null) return;
            DotController controller = FindDotController(victimObject) ?? victimObject.AddComponent<DotController>();
            controller.dotStackList.Add(new DotStack { dotIndex = dotIndex, attackerObject = attackerObject, timer = duration, totalDuration = duration, damageMultiplier = damageMultiplier });
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier, uint? maxStacksFromAttacker)
        {
            InflictDot(victimObject, attackerObject, hitHurtBox, dotIndex, duration, damageMultiplier);
        }

        public void RemoveDotStackAtServer(int i) => dotStackList.RemoveAt(i);
    }
}
