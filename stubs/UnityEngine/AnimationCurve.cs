// Stand-in for the game engine (UnityEngine.AnimationCurve): keys in time order.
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
    }
}
