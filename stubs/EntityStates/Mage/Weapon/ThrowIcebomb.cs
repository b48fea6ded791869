// Stand-in for the game (EntityStates.Mage.Weapon.ThrowIcebomb): the thrown ice bomb.
namespace EntityStates.Mage.Weapon
{
    public class ThrowIcebomb : BaseThrowBombState
    {
    }
}
