// Stand-in for the game (AimRayInfo): an aim ray handed to a state in place of its own.
using UnityEngine;

public class AimRayInfo
{
    public Ray ray;

    public AimRayInfo(Ray ray)
    {
        this.ray = ray;
    }
}
