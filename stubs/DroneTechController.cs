// Stand-in for the game (DroneTechController): the Operator's drone handler; CurrentDrone is the drone in use.
using UnityEngine;

public class DroneTechController : MonoBehaviour
{
    public DroneInfo CurrentDrone { get; set; }
}
