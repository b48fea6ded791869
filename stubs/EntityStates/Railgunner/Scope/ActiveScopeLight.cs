// Stand-in for the game (EntityStates.Railgunner.Scope.ActiveScopeLight): scoped in with the light (HH44) scope.
namespace EntityStates.Railgunner.Scope
{
    public class ActiveScopeLight : BaseScopeState
    {
    }
}
