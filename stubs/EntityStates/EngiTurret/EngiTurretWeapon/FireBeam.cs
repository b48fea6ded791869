// Stand-in for the game (EntityStates.EngiTurret.EngiTurretWeapon.FireBeam): the walker turret's
// beam and its reach (25 m, as the code says).
namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    public class FireBeam : BaseState
    {
        public float maxDistance = 25f;

        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
