// Stand-in for the game engine (UnityEngine.Component): a part of a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject?.transform;

        public string tag => gameObject?.tag;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            // The name is copied only once, so renaming the GameObject later leaves the
            // component's name unchanged, whereas in Unity a component's name is always its
            // GameObject's name.
            name = owner.name;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(System.Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(System.Type type, bool includeInactive) => System.Array.FindAll(gameObject.GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (this is MonoBehaviour behaviour) behaviour.InvokeMessage("OnDestroy");
            gameObject?.ComponentList.Remove(this);
        }
    }
}
