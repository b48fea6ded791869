// Stand-in for the game (EntityStates.Railgunner.Scope.WindDownScopeHeavy): the heavy (M99) scope's wind-down.
namespace EntityStates.Railgunner.Scope
{
    public class WindDownScopeHeavy : BaseWindDown
    {
    }
}
