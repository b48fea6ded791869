// Stand-in for the game (DroneTechShieldController): the shield the Operator's drones form. Damage
// that hits it goes to the drone's HealthComponent on the same object; SetShieldColor keeps the colour.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

public class DroneTechShieldController : MonoBehaviour
{
    public Color shieldColor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnIncomingDamageServer(DamageInfo damageInfo)
    {
        HealthComponent health = GetComponent<HealthComponent>();
        if (health != null) health.TakeDamage(damageInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShieldColor(Color color)
    {
        shieldColor = color;
    }

    /// <summary>Tells the clients the shield was hit (there are none here).</summary>
    public void CallRpcShieldDamaged(float damage)
    {
    }
}
