// Stand-in for the game (RoR2.AttackerFiltering): whether an attack may hit its own attacker.
namespace RoR2
{
    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf,
    }
}
