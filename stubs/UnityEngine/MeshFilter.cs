// Stand-in for the game engine (UnityEngine.MeshFilter): the mesh an object draws.
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
