// Stand-in for the game (EntityStates.Croco.ChainableLeap): the leap whose landing hits refund
// the utility cooldown, 2 s per enemy hit.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Croco
{
    public class ChainableLeap : BaseLeap
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoImpactAuthority()
        {
            Util.PlaySound(landingSound, gameObject);
            BlastAttack.Result result = DetonateAuthority();
            if (result.hitCount > 0 && characterBody.skillLocator != null && characterBody.skillLocator.utility != null)
            {
                characterBody.skillLocator.utility.RunRecharge(result.hitCount * 2f);
            }
        }
    }
}
