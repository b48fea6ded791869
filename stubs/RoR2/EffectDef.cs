// Stand-in for the game (RoR2.EffectDef): an effect prefab's catalog entry and the sound it plays.
namespace RoR2
{
    public class EffectDef
    {
        public string spawnSoundEventName;
    }
}
