// Stand-in for the game (EntityStates.Toolbot.AimGrenade): an aimed grenade throw.
namespace EntityStates.Toolbot
{
    public class AimGrenade : AimThrowableBaseAimOnly
    {
    }
}
