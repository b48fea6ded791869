/*
 * Sums a body's per-tier item counts over the four void tiers; a null body or inventory yields 0.
 */
using RoR2;

namespace LorviTo
{
    /// <summary>
    /// 统计各稀有度虚空物品（VoidTier1 / VoidTier2 / VoidTier3 / VoidBoss）的总数。
    /// </summary>
    public static class VoidItemCount
    {
        static readonly ItemTier[] VoidTiers =
        {
            ItemTier.VoidTier1,
            ItemTier.VoidTier2,
            ItemTier.VoidBoss,
            ItemTier.VoidTier3,
        };

        /// <summary>
        /// Example: two VoidTier1 items and one VoidBoss item give 3; the order of VoidTiers does
        /// not affect the sum.
        /// </summary>
        public static int Count(CharacterBody body)
        {
            Inventory inv = body != null ? body.inventory : null;
            if (inv == null)
            {
                return 0;
            }
            int total = 0;
            for (int i = 0; i < VoidTiers.Length; i++)
            {
                total += inv.GetTotalItemCountOfTier(VoidTiers[i]);
            }
            return total;
        }
    }
}
