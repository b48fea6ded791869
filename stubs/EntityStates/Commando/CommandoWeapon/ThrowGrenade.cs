// Stand-in for the game (EntityStates.Commando.CommandoWeapon.ThrowGrenade): the grenade throw.
namespace EntityStates.Commando.CommandoWeapon
{
    public class ThrowGrenade : GenericProjectileBaseState
    {
    }
}
