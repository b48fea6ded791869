// Stand-in for the game (RoR2.CameraParamsOverrideHandle): refers to one camera override laid on.
namespace RoR2
{
    public struct CameraParamsOverrideHandle
    {
        public CameraParamsOverride target;
    }
}
