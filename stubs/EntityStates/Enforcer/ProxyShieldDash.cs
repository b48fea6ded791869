// Stand-in for the game (EntityStates.Enforcer.ProxyShieldDash): the shield dash (tackle) state.
namespace EntityStates.Enforcer
{
    public class ProxyShieldDash : BaseState
    {
    }
}
