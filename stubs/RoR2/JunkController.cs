// Stand-in for the game (RoR2.JunkController): the junk a Drifter holds, up to MaxJunk.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class JunkController : MonoBehaviour
    {
        public int MaxJunk = 12;
        private int _currentJunk;

        public int CurrentJunk
        {
            get => _currentJunk;
            set => _currentJunk = value;
        }

        /// <summary>The inventory changed: the junk held is kept within MaxJunk.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInventoryChanged()
        {
            _currentJunk = Mathf.Min(_currentJunk, MaxJunk);
        }
    }
}
