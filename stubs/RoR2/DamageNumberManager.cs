// Stand-in for the game (RoR2.DamageNumberManager): shows damage numbers as particles of its
// particle system; each number's custom data holds (1, 0, amount, crit ? 1 : 0).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DamageNumberManager : MonoBehaviour
    {
        private ParticleSystem ps;
        private List<Vector4> customData = new List<Vector4>();

        private void Awake()
        {
            ps = GetComponent<ParticleSystem>();
        }

        /// <summary>
        /// teamIndex and damageColorIndex are ignored here and every number is white, while the
        /// game colors numbers by damage color.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDamageNumber(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            ParticleSystem.EmitParams emit = default(ParticleSystem.EmitParams);
            emit.position = position;
            emit.startColor = Color.white;
            ps.Emit(emit, 1);
            ps.GetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
            customData[customData.Count - 1] = new Vector4(1f, 0f, amount, crit ? 1f : 0f);
            ps.SetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
        }
    }
}
