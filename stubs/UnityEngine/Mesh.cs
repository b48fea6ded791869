// Stand-in for the game engine (UnityEngine.Mesh): a shape and its local bounds.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
