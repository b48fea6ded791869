// Stand-in for the game (EntityStates.Bandit2.Weapon.Bandit2FireRifle): the rifle primary; each
// shot widens the aim by spreadBloomValue.
namespace EntityStates.Bandit2.Weapon
{
    public class Bandit2FireRifle : Bandit2FirePrimaryBase
    {
        public float spreadBloomValue;
    }
}
