// Stand-in for the game (RoR2.ResourceAvailability): whether a catalog has finished loading.
namespace RoR2
{
    public struct ResourceAvailability
    {
        public bool available { get; set; }
    }
}
