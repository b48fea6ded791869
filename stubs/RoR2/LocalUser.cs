// Stand-in for the game (RoR2.LocalUser): a player on this machine and its camera.
namespace RoR2
{
    public class LocalUser
    {
        public CameraRigController cameraRigController { get; set; }
    }
}
