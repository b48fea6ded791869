// Stand-in for the game (EntityStates.Captain.Weapon.CallAirstrike2): one orbital-probe call (an aimed throw).
namespace EntityStates.Captain.Weapon
{
    public class CallAirstrike2 : AimThrowableBase
    {
    }
}
