// Stand-in for the game engine (UnityEngine.AnimationCurve): keys in time order; Evaluate reads the
// value between two keys in a straight line.
namespace UnityEngine
{
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; } = new Keyframe[0];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve { keys = new[] { new Keyframe(timeStart, value), new Keyframe(timeEnd, value) } };
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                float t = (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
                return Mathf.Lerp(keys[i - 1].value, keys[i].value, t);
            }
            return keys[keys.Length - 1].value;
        }
    }
}
