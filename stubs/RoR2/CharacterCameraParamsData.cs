// Stand-in for the game (RoR2.CharacterCameraParamsData): the camera values themselves.
namespace RoR2
{
    public struct CharacterCameraParamsData
    {
    }
}
