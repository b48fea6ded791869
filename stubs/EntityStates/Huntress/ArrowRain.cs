// Stand-in for the game (EntityStates.Huntress.ArrowRain): the Arrow Rain cast state. While aiming,
// UpdateAreaIndicator puts the indicator where the aim ray meets the world.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Huntress
{
    public class ArrowRain : BaseState
    {
        public static float damageCoefficient;
        public static GameObject projectilePrefab;
        public GameObject areaIndicatorInstance;

        public override void Update()
        {
            base.Update();
            UpdateAreaIndicator();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateAreaIndicator()
        {
            if (areaIndicatorInstance == null) return;
            Ray aimRay = GetAimRay();
            if (Physics.Raycast(aimRay, out RaycastHit hit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal))
            {
                areaIndicatorInstance.transform.position = hit.point;
                areaIndicatorInstance.transform.up = hit.normal;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFireArrowRain()
        {
        }
    }
}
