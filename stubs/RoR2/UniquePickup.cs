// Stand-in for the game (RoR2.UniquePickup): one pickup as it is dropped.
namespace RoR2
{
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public bool isRental;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0f;
            isRental = false;
        }
    }
}
