// Stand-in for the game (EntityStates.Railgunner.Weapon.FireSnipeLight): the HH44 shot, 0.5 s at
// 400% (the values the code names as the original ones).
namespace EntityStates.Railgunner.Weapon
{
    public class FireSnipeLight : GenericBulletBaseState
    {
        public FireSnipeLight()
        {
            baseDuration = 0.5f;
            damageCoefficient = 4f;
        }
    }
}
