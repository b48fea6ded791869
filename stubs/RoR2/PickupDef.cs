// Stand-in for the game (RoR2.PickupDef): what a pickup gives.
namespace RoR2
{
    public class PickupDef
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public ItemIndex itemIndex = ItemIndex.None;
    }
}
