// Stand-in for the game (PalmBlastProjectileController, no namespace): the Seeker's Palm Blast
// projectile. Each enemy it hits counts in IncreaseCharactersHit; at three hits the owner gets a
// Tranquility stack.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

public class PalmBlastProjectileController : MonoBehaviour
{
    public CharacterBody ownerBody;
    public int charactersHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamageToEnemy(GameObject enemyObject)
    {
        IncreaseCharactersHit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseCharactersHit()
    {
        charactersHit++;
        SeekerController seeker = ownerBody != null ? ownerBody.GetComponent<SeekerController>() : null;
        if (charactersHit == 3 && seeker != null) seeker.IncrementChakraGateServer();
    }
}
