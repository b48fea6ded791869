// Stand-in for the game engine (UnityEngine.Object): a named object with an instance id. Destroy
// takes effect at the end of the current frame (the start's frame loop calls DestroyQueued); a
// destroyed object compares equal to null and is false as a bool, as the engine's objects are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private static readonly List<Object> _destroyQueue = new List<Object>();
        private readonly int _instanceId = Interlocked.Increment(ref _nextId);
        internal bool _destroyed;

        public string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj._destroyed || _destroyQueue.Exists(o => ReferenceEquals(o, obj))) return;
            _destroyQueue.Add(obj);
        }

        /// <summary>The end of a frame: destroys what Destroy queued (and what that queues in turn).</summary>
        public static void DestroyQueued()
        {
            while (_destroyQueue.Count > 0)
            {
                Object obj = _destroyQueue[0];
                _destroyQueue.RemoveAt(0);
                if (!obj._destroyed) obj.DestroyNow();
            }
        }

        /// <summary>
        /// Ignores t and destroys at the end of the frame, whereas Unity waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        /// <summary>Copies an object: a GameObject with a shallow copy of each component, or a component on a copy of its GameObject.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.CloneObject() as T;
            if (original is Component c) return c.gameObject.CloneObject().GetComponent(c.GetType()) as T;
            Object copy = original.CloneShallow();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindAll(typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => FindAll(type).ToArray();

        private static IEnumerable<Object> FindAll(Type type)
        {
            foreach (GameObject go in GameObject.Live)
            {
                if (type.IsAssignableFrom(typeof(GameObject))) yield return go;
                foreach (Component c in go.ComponentList)
                {
                    // Also yields components on inactive GameObjects, which Unity's
                    // FindObjectsOfType leaves out by default.
                    if (type.IsInstanceOfType(c) && c) yield return c;
                }
            }
        }

        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            Interlocked.Increment(ref _nextId);
            typeof(Object).GetField(nameof(_instanceId), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(copy, _nextId);
            return copy;
        }

        public static implicit operator bool(Object exists) => (object)exists != null && !exists._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x._destroyed;
            bool yNull = (object)y == null || y._destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name;
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }
}
