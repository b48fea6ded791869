// Stand-in for the game engine (UnityEngine.LayerMask): a set of physics layers as bits.
namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }
}
