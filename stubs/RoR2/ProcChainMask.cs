// Stand-in for the game (RoR2.ProcChainMask): which item procs a hit has already chained through.
namespace RoR2
{
    public struct ProcChainMask
    {
        public uint mask;

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;

        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
    }
}
