// Stand-in for the game (RoR2.BuffIndex): a buff's index in the BuffCatalog.
namespace RoR2
{
    public enum BuffIndex
    {
        None = -1,
    }
}
