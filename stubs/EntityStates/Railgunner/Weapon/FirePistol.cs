// Stand-in for the game (EntityStates.Railgunner.Weapon.FirePistol): the Railgunner's pistol shot, which pushes her back by selfKnockbackForce.
namespace EntityStates.Railgunner.Weapon
{
    public class FirePistol : BaseState
    {
        public static float selfKnockbackForce;
    }
}
