// Stand-in for the game (EntityStates.Engi.Mine.WaitForTarget): a placed mine waiting for an enemy;
// it takes the mine's sphere target finder on enter.
using RoR2.Projectile;

namespace EntityStates.Engi.Mine
{
    public class WaitForTarget : BaseMineState
    {
        protected ProjectileSphereTargetFinder targetFinder;

        public override void OnEnter()
        {
            base.OnEnter();
            targetFinder = gameObject != null ? gameObject.GetComponent<ProjectileSphereTargetFinder>() : null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }
    }
}
