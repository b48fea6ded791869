// Stand-in for the game engine (UnityEngine.Time): the clock. The start's frame loop (or a test)
// advances it; the engine's values are plain settable numbers here. Inside FixedUpdate (while
// inFixedTimeStep) deltaTime is the fixed step, as in the engine.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        private static float _deltaTime = 1f / 60f;

        public static float deltaTime
        {
            get => inFixedTimeStep ? fixedDeltaTime : _deltaTime;
            set => _deltaTime = value;
        }

        public static bool inFixedTimeStep { get; set; }
        public static float fixedTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 1f / 50f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }
}
