// Stand-in for the game (RoR2.Loadout): the loadout system; Init runs once the body catalog is loaded.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class Loadout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
        }
    }
}
