// Stand-in for the game (RoR2.FalseSonController): a False Son body's growth (from its health
// above base) and the special's extra stocks from growth. Update recomputes growth when asked
// (forceUpdateGrowth) and refreshes the special.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class FalseSonController : MonoBehaviour
    {
        public CharacterBody characterBody;
        public bool forceUpdateGrowth;
        public bool isLaserBurstAvailable;
        public int laserBurstStockStatValue;

        public int growthLevel { get; set; }

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (forceUpdateGrowth)
            {
                forceUpdateGrowth = false;
                UpdateGrowth();
            }
            UpdateSpecialSkill(isLaserBurstAvailable);
        }

        public float GetBonusHealth() => characterBody != null ? characterBody.maxHealth - characterBody.baseMaxHealth : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateGrowth()
        {
            return false;
        }

        public void SetGrowthLevel(int newGrowthLevel) => growthLevel = newGrowthLevel;

        /// <summary>
        /// Sets the level locally at once, whereas UNet's CallCmd sends a command to the server
        /// when called from a client.
        /// </summary>
        public void CallCmdSetGrowthLevel(int newGrowthLevel) => SetGrowthLevel(newGrowthLevel);

        public int GetGrowthSpecialStock() => laserBurstStockStatValue > 0 ? growthLevel / laserBurstStockStatValue : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSpecialSkill(bool isLaserBurstAvailable)
        {
            if (isLaserBurstAvailable && characterBody != null) characterBody.extraSpecialFromSkill = GetGrowthSpecialStock();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTamperingBuffs(int ASAndArmorCount, int MSAndHRCount)
        {
        }
    }
}
