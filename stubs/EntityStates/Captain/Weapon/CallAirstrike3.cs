// Stand-in for the game (EntityStates.Captain.Weapon.CallAirstrike3): one orbital-probe call (an aimed throw).
namespace EntityStates.Captain.Weapon
{
    public class CallAirstrike3 : AimThrowableBase
    {
    }
}
