// Stand-in for the game (EntityStates.Railgunner.Weapon.FireMineBlinding): the Polar Field Device throw.
namespace EntityStates.Railgunner.Weapon
{
    public class FireMineBlinding : BaseFireMine
    {
    }
}
