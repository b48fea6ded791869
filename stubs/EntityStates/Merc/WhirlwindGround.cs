// Stand-in for the game (EntityStates.Merc.WhirlwindGround): Whirlwind used on the ground.
namespace EntityStates.Merc
{
    public class WhirlwindGround : WhirlwindBase
    {
    }
}
