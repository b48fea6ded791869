// Stand-in for the game (EntityStates.Bandit2.Weapon.Bandit2FireShiv): throwing the Serrated Shiv.
using System.Runtime.CompilerServices;

namespace EntityStates.Bandit2.Weapon
{
    public class Bandit2FireShiv : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireShiv()
        {
        }
    }
}
