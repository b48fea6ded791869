// Stand-in for the game (EntityStates.Railgunner.Scope.ActiveScopeHeavy): scoped in with the heavy (M99) scope.
namespace EntityStates.Railgunner.Scope
{
    public class ActiveScopeHeavy : BaseScopeState
    {
    }
}
