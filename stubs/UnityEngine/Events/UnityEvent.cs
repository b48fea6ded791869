// Stand-in for the game engine (UnityEngine.Events.UnityEvent): a list of listeners run by Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private UnityAction _listeners;

        public void AddListener(UnityAction call) => _listeners += call;

        public void Invoke() => _listeners?.Invoke();
    }
}
