// Stand-in for the game (EntityStates.VoidSurvivor.EnterCorruptionTransition): entering the
// corrupted form.
namespace EntityStates.VoidSurvivor
{
    public class EnterCorruptionTransition : CorruptionTransitionBase
    {
        public static float lingeringInvincibilityDuration;
    }
}
