// Stand-in for the game (RoR2.EffectIndex): an effect prefab's index in the EffectCatalog.
namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1,
    }
}
