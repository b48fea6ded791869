// Stand-in for the game (EntityStates.Commando.CommandoWeapon.FireFMJ): the piercing round shot.
namespace EntityStates.Commando.CommandoWeapon
{
    public class FireFMJ : GenericProjectileBaseState
    {
    }
}
