// Stand-in for the game engine (UnityEngine.Canvas): the root of a piece of UI.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases()
        {
        }
    }
}
