// Stand-in for the game engine (UnityEngine.GameObject): a named holder of components. Live objects
// are listed so FindObjectsOfType and the start's frame loop can reach them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            Live.Add(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, whereas Unity's SetActive also calls OnEnable or OnDisable on the
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            ComponentList.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // Awake runs even on an inactive GameObject, whereas Unity delays Awake until the
                // object first becomes active.
                behaviour.InvokeMessage("Awake");
                if (behaviour.enabled && activeInHierarchy) behaviour.InvokeMessage("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public T[] GetComponents<T>() => ComponentList.Where(c => c is T && c).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(this, found, includeInactive);
            return found.FirstOrDefault(c => type.IsInstanceOfType(c));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return GetComponentsInChildren<Component>(includeInactive).Where(c => type.IsInstanceOfType(c)).ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, found, includeInactive);
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// Also returns components on inactive GameObjects, which Unity's GetComponentInParent
        /// skips by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>Copies the object and its children; in the copy, a reference to an object of the
        /// copied hierarchy points at the copy's counterpart, as the engine's Instantiate does.</summary>
        internal GameObject CloneObject()
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(copies);
            foreach (Object clone in copies.Values)
            {
                if (clone is Component c && clone is not Transform) PointAtCopies(c, copies);
            }
            foreach (Object clone in copies.Values)
            {
                if (clone is not MonoBehaviour behaviour) continue;
                behaviour.InvokeMessage("Awake");
                // OnEnable checks only enabled, not activeInHierarchy, whereas Unity does not
                // enable behaviours on inactive clones.
                if (behaviour.enabled) behaviour.InvokeMessage("OnEnable");
            }
            return copy;
        }

        private GameObject CopyHierarchy(Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name + "(Clone)");
            copies[this] = copy;
            copies[transform] = copy.transform;
            // activeSelf is not copied, so a clone of an inactive object starts active, unlike
            // Unity's Instantiate.
            copy.layer = layer;
            copy.tag = tag;
            foreach (Component c in ComponentList)
            {
                if (c is Transform t)
                {
                    copy.transform.position = t.position;
                    copy.transform.rotation = t.rotation;
                    copy.transform.localScale = t.localScale;
                    continue;
                }
                // MemberwiseClone copies every field, private ones included, and shares the
                // arrays, lists and objects those fields hold, whereas Unity copies only
                // serialized fields, as independent copies.
                Component clone = (Component)c.CloneShallow();
                clone.Attach(copy);
                copy.ComponentList.Add(clone);
                copies[c] = clone;
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                GameObject childCopy = child.gameObject.CopyHierarchy(copies);
                childCopy.name = child.gameObject.name;
                childCopy.transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>Points the clone's fields (and arrays) that hold an object of the copied hierarchy at its copy.</summary>
        private static void PointAtCopies(Component clone, Dictionary<Object, Object> copies)
        {
            for (Type type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(clone);
                    if (value is Object o && copies.TryGetValue(o, out Object counterpart)) field.SetValue(clone, counterpart);
                    else if (value is Object[] array && array.Any(e => e is not null && copies.ContainsKey(e)))
                    {
                        Array remapped = (Array)array.Clone();
                        for (int i = 0; i < array.Length; i++)
                        {
                            if (array[i] is not null && copies.TryGetValue(array[i], out Object e)) remapped.SetValue(e, i);
                        }
                        field.SetValue(clone, remapped);
                    }
                }
            }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            Live.Remove(this);
            foreach (Component c in ComponentList.ToArray())
            {
                // No OnDisable runs before OnDestroy here, whereas Unity calls both.
                if (c is MonoBehaviour behaviour && !c._destroyed) behaviour.InvokeMessage("OnDestroy");
                c._destroyed = true;
            }
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>
        /// Matches by name alone, inactive objects included, whereas Unity's Find returns only
        /// active objects and accepts '/' paths.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name);
    }
}
