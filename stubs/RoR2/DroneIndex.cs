// Stand-in for the game (RoR2.DroneIndex).
namespace RoR2
{
    public enum DroneIndex
    {
        None = -1,
    }
}
