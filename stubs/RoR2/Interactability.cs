// Stand-in for the game (RoR2.Interactability): whether something can be interacted with now.
namespace RoR2
{
    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available,
    }
}
