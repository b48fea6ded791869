// Stand-in for the game engine (UnityEngine.EventSystems): only the namespace is named (a using line).
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }
}
