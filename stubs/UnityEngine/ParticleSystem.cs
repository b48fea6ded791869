// Stand-in for the game engine (UnityEngine.ParticleSystem): an effect that plays or is paused.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        public void Pause() => isPlaying = false;
    }
}
