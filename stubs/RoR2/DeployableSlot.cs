// Stand-in for the game (RoR2.DeployableSlot): the kinds of things a master deploys, each with its own limit.
namespace RoR2
{
    public enum DeployableSlot
    {
        ProfFlowerTurret,
    }
}
