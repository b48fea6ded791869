// Stand-in for the game engine (UnityEngine.Light): a light source.
namespace UnityEngine
{
    public class Light : Behaviour
    {
    }
}
