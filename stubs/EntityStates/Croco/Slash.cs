// Stand-in for the game (EntityStates.Croco.Slash): the slash melee attack.
namespace EntityStates.Croco
{
    public class Slash : BasicMeleeAttack
    {
    }
}
