// Stand-in for the game engine (UnityEngine.Behaviour): a component that can be switched off.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
