// Stand-in for the game (RoR2.Util).
using UnityEngine;

namespace RoR2
{
    public class Util
    {
        /// <summary>A rotation looking along the direction; identity for a zero direction.</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        /// <summary>The temporary item rolled for an item: the item itself.</summary>
        public static ItemIndex RollTemporaryItemFromItemIndex(ItemIndex itemIndex) => itemIndex;

        /// <summary>A roll that succeeds percentChance % of the time.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) => percentChance > 0f && Random.Range(0f, 100f) < percentChance;

        /// <summary>Plays a sound event on the object (the stand-in plays nothing); returns its id.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;
    }
}
