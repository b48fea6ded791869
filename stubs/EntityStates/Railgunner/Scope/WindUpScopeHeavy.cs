// Stand-in for the game (EntityStates.Railgunner.Scope.WindUpScopeHeavy): the heavy (M99) scope's wind-up.
namespace EntityStates.Railgunner.Scope
{
    public class WindUpScopeHeavy : BaseWindUp
    {
    }
}
