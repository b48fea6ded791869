// Stand-in for the game (RoR2.LocalUserManager): the players on this machine.
using System.Collections.Generic;

namespace RoR2
{
    public static class LocalUserManager
    {
        /// <summary>What signing in does: the local users, first one first.</summary>
        internal static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
    }
}
