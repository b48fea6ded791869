// Stand-in for the game (EntityStates.Commando.CommandoWeapon.FireShotgunBlast): the shotgun shot.
namespace EntityStates.Commando.CommandoWeapon
{
    public class FireShotgunBlast : GenericBulletBaseState
    {
    }
}
