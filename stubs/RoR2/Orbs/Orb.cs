// Stand-in for the game (RoR2.Orbs.Orb): something that travels from origin to a target hurtbox and
// acts on arrival.
using UnityEngine;

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;

        public virtual void OnArrival()
        {
        }
    }
}
