// Stand-in for the game (EntityStates.Railgunner.Scope.WindUpScopeLight): the light (HH44) scope's wind-up.
namespace EntityStates.Railgunner.Scope
{
    public class WindUpScopeLight : BaseWindUp
    {
    }
}
