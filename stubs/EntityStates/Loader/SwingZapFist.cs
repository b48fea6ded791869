// Stand-in for the game (EntityStates.Loader.SwingZapFist): the Thunder Gauntlet punch, a fixed
// lunge speed (70 as the code names it) and a knockback on the Loader when it hits.
namespace EntityStates.Loader
{
    public class SwingZapFist : BaseSwingChargedFist
    {
        /// <summary>The push back on the Loader when the punch hits (7000 as the code names it).</summary>
        public static float selfKnockback = 7000f;

        public SwingZapFist()
        {
            minLungeSpeed = 70f;
            maxLungeSpeed = 70f;
        }
    }
}
