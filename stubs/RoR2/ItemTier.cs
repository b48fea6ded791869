// Stand-in for the game (RoR2.ItemTier): an item's rarity tier.
namespace RoR2
{
    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
    }
}
