// Stand-in for the game engine (UnityEngine.Collision): what a physics contact touched.
namespace UnityEngine
{
    public class Collision
    {
        public Collider collider { get; set; }
    }
}
