// Stand-in for the game (RoR2.EquipmentSlot): a body's equipment.
using UnityEngine;

namespace RoR2
{
    public class EquipmentSlot : MonoBehaviour
    {
    }
}
