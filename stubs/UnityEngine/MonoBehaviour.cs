// Stand-in for the game engine (UnityEngine.MonoBehaviour): a scripted component. The engine calls
// its Awake/OnEnable when it is added and Start/Update/FixedUpdate from the frame loop (the start's
// part here); InvokeMessage calls such a method by name, declared private or public.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        internal void InvokeMessage(string method)
        {
            for (System.Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }

        /// <summary>One engine frame for this behaviour: Start once, then the named update (FixedUpdate in the fixed step).</summary>
        public void RunFrameMessage(string update)
        {
            if (!isActiveAndEnabled || !this) return;
            if (!Started)
            {
                Started = true;
                InvokeMessage("Start");
            }
            if (!this) return;
            Time.inFixedTimeStep = update == "FixedUpdate";
            try { InvokeMessage(update); }
            finally { Time.inFixedTimeStep = false; }
        }
    }
}
