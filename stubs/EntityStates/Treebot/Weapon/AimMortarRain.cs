// Stand-in for the game (EntityStates.Treebot.Weapon.AimMortarRain): the drill variant of AimMortar2.
namespace EntityStates.Treebot.Weapon
{
    public class AimMortarRain : AimMortar2
    {
    }
}
