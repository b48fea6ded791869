// Stand-in for the game (RoR2.ProcType): the item procs a ProcChainMask records.
namespace RoR2
{
    public enum ProcType
    {
        ChainLightning,
        LightningStrikeOnHit,
    }
}
