// Stand-in for the game (RoR2.CameraParamsOverride): one camera override and when its fade in / out ends.
namespace RoR2
{
    public class CameraParamsOverride
    {
        public CameraParamsOverrideRequest request;
        public float enterEndTime;
        public float exitEndTime;
    }
}
