// Stand-in for the game (EntityStates.Captain.Weapon.CallAirstrike1): one orbital-probe call (an aimed throw).
namespace EntityStates.Captain.Weapon
{
    public class CallAirstrike1 : AimThrowableBase
    {
    }
}
