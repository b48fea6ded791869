// Stand-in for the game (RoR2.Util).
using UnityEngine;

namespace RoR2
{
    public class Util
    {
        /// <summary>A rotation looking along the direction; identity for a zero direction.</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        /// <summary>The aim turned by a random spread between minSpread and maxSpread (scaled per axis) plus bonusYaw and bonusPitch degrees.</summary>
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            float spread = Random.Range(minSpread, maxSpread);
            float roll = Random.Range(0f, 2f * Mathf.PI);
            float yaw = spread * spreadYawScale * Mathf.Cos(roll) + bonusYaw;
            float pitch = spread * spreadPitchScale * Mathf.Sin(roll) + bonusPitch;
            Vector3 right = Vector3.Cross(Vector3.up, aimDirection);
            return Quaternion.AngleAxis(yaw, Vector3.up) * (Quaternion.AngleAxis(-pitch, right) * aimDirection);
        }

        /// <summary>The temporary item rolled for an item: the item itself.</summary>
        public static ItemIndex RollTemporaryItemFromItemIndex(ItemIndex itemIndex) => itemIndex;

        /// <summary>A roll that succeeds percentChance % of the time.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) => percentChance > 0f && Random.Range(0f, 100f) < percentChance;

        /// <summary>Plays a sound event on the object (the stand-in plays nothing); returns its id.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;
    }
}
