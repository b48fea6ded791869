// Stand-in for the game (EntityStates.Railgunner.Reload.Reloading): reloading after a sniper shot.
namespace EntityStates.Railgunner.Reload
{
    public class Reloading : BaseState
    {
    }
}
