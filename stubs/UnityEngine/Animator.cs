// Stand-in for the game engine (UnityEngine.Animator): holds named (hashed) float parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public float speed { get; set; } = 1f;

        public void SetFloat(int id, float value) => _floats[id] = value;

        public float GetFloat(int id) => _floats.TryGetValue(id, out float value) ? value : 0f;
    }
}
