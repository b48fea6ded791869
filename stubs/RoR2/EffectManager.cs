// Stand-in for the game (RoR2.EffectManager).
using UnityEngine;

namespace RoR2
{
    public class EffectManager
    {
        /// <summary>Plays the effect: a copy of the prefab at the position.</summary>
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            if (effectPrefab != null) Object.Instantiate(effectPrefab, position, rotation);
        }

        /// <summary>Plays the effect: a copy of the prefab at data.origin.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null || effectData == null) return;
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component != null)
            {
                component.effectData = effectData.Clone();
                component.Reset();
            }
        }
    }
}
