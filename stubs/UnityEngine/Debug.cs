// Stand-in for the game engine (UnityEngine.Debug): the engine's log (the code only names the type).
namespace UnityEngine
{
    public static class Debug
    {
    }
}
