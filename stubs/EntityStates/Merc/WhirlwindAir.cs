// Stand-in for the game (EntityStates.Merc.WhirlwindAir): Whirlwind used in the air.
namespace EntityStates.Merc
{
    public class WhirlwindAir : WhirlwindBase
    {
    }
}
