// Stand-in for the game engine (UnityEngine.ParticleSystem): an effect that plays or is paused;
// emitted particles keep their custom data.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        public void Pause() => isPlaying = false;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
            }
        }

        /// <summary>The system's main settings; setting through it writes to the system.</summary>
        public struct MainModule
        {
            internal ParticleSystem system;

            public bool loop
            {
                get => system._loop;
                set => system._loop = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => system._scalingMode;
                set => system._scalingMode = value;
            }

            public MinMaxCurve startLifetime
            {
                get => system._startLifetime;
                set => system._startLifetime = value;
            }
        }

        private bool _loop;
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private MinMaxCurve _startLifetime;

        public MainModule main => new MainModule { system = this };

        /// <summary>What one Emit call sets on the particles it makes.</summary>
        public struct EmitParams
        {
            public Vector3 position;
            public Color32 startColor;
            public bool applyShapeToPosition;
        }

        private readonly System.Collections.Generic.List<Vector4> _custom1 = new System.Collections.Generic.List<Vector4>();

        /// <summary>Adds count particles (their custom data zero).</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) _custom1.Add(default(Vector4));
        }

        /// <summary>Fills customData with one entry per live particle, in emit order.</summary>
        public int GetCustomParticleData(System.Collections.Generic.List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            customData.Clear();
            customData.AddRange(_custom1);
            return customData.Count;
        }

        public void SetCustomParticleData(System.Collections.Generic.List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            _custom1.Clear();
            _custom1.AddRange(customData);
        }
    }
}
