// Stand-in for the game (EntityStates.Loader.ChargeZapFist): charging the Thunder Gauntlet.
namespace EntityStates.Loader
{
    public class ChargeZapFist : BaseChargeFist
    {
    }
}
