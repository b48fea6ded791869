// Stand-in for the game (RoR2.Items.JumpDamageStrikeBodyBehavior): each JumpDamageStrikeCharge
// stack adds JumpVelocityPerCharge to the body's jump.
using UnityEngine;

namespace RoR2.Items
{
    public class JumpDamageStrikeBodyBehavior : MonoBehaviour
    {
        public static float JumpVelocityPerCharge = 0.02f;
    }
}
