// Stand-in for the game (RoR2.CameraParamsOverrideRequest): camera values asked for, at a priority.
namespace RoR2
{
    public struct CameraParamsOverrideRequest
    {
        public CharacterCameraParamsData cameraParamsData;
        public int priority;
    }
}
