// Stand-in for the game (RoR2.Trajectory): where a thrown object is after some time (gravity pulls
// along y).
using UnityEngine;

namespace RoR2
{
    public static class Trajectory
    {
        public static Vector3 CalculatePositionAtTime(Vector3 origin, Vector3 initialVelocity, float t, float gravity)
        {
            Vector3 position = origin + initialVelocity * t;
            position.y += 0.5f * gravity * t * t;
            return position;
        }
    }
}
