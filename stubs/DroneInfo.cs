// Stand-in for the game (DroneInfo): one drone of the Operator: its body.
using RoR2;

public class DroneInfo
{
    public CharacterBody characterBody;
}
