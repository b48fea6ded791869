// Stand-in for the game (RoR2.Projectile.TinkerProjectile): the tinker shot; it handles each monster
// it hits once and transmutes an item it reaches into a kept drop and a temporary one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class TinkerProjectile : MonoBehaviour
    {
        public CharacterBody ownerBody;
        private readonly HashSet<CharacterBody> affectedBodies = new HashSet<CharacterBody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManageMonster(HurtBox hurtBox)
        {
            CharacterBody body = hurtBox != null && hurtBox.healthComponent != null ? hurtBox.healthComponent.body : null;
            if (body != null) affectedBodies.Add(body);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransmuteTargetObject(ItemIndex itemIndex)
        {
            Vector3 position = transform.position;
            UniquePickup kept = new UniquePickup(PickupCatalog.FindPickupIndex(itemIndex));
            kept.decayValue = 0f;
            PickupDropletController.CreatePickupDroplet(kept, position, Vector3.up, false, false);
            UniquePickup temporary = new UniquePickup(PickupCatalog.FindPickupIndex(Util.RollTemporaryItemFromItemIndex(itemIndex)));
            PickupDropletController.CreatePickupDroplet(temporary, position, Vector3.up, false, false);
        }
    }
}
