// Stand-in for the game (RoR2.PickupDropletController): a dropped pickup flying to the ground; each
// CreatePickupDroplet makes one "PickupDroplet" object holding the pickup.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PickupDropletController : MonoBehaviour
    {
        public UniquePickup pickup;
        public Vector3 velocity;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity, false, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool option1, bool option2)
        {
            GameObject droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            controller.pickup = pickup;
            controller.velocity = velocity;
        }
    }
}
