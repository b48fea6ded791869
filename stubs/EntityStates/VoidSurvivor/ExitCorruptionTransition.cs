// Stand-in for the game (EntityStates.VoidSurvivor.ExitCorruptionTransition): leaving the
// corrupted form.
namespace EntityStates.VoidSurvivor
{
    public class ExitCorruptionTransition : CorruptionTransitionBase
    {
    }
}
