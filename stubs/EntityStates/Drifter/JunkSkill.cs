// Stand-in for the game (EntityStates.Drifter.JunkSkill): a Drifter skill state that costs junk.
using RoR2;

namespace EntityStates.Drifter
{
    public class JunkSkill : BaseState
    {
        public float SkillCost1;
        public float SkillCost2;
        public float SkillCost3;
        public float SkillCost4;
        public bool doesntConsumeJunk;

        /// <summary>Takes SkillCost1 junk from the body's JunkController unless doesntConsumeJunk.</summary>
        public override void OnEnter()
        {
            base.OnEnter();
            JunkController junk = characterBody != null ? characterBody.GetComponent<JunkController>() : null;
            if (!doesntConsumeJunk && junk != null) junk.CurrentJunk -= (int)SkillCost1;
        }
    }
}
