// Stand-in for the game (RoR2.ItemTag): tags an item carries.
namespace RoR2
{
    public enum ItemTag
    {
        CannotCopy,
        WorldUnique,
        IgnoreForDropList,
    }
}
