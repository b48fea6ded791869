// Stand-in for the game (EntityStates.Acolyte.Backpack.BackpackActivate): entering Echo form; it
// grants the missing health as regainable health right away.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Acolyte.Backpack
{
    public class BackpackActivate : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            AcolyteFormController form = gameObject.GetComponent<AcolyteFormController>();
            if (form != null) form.isEchoForm = true;
            if (healthComponent != null) healthComponent.NetworkregainableHealth = healthComponent.missingHealth;
        }
    }
}
