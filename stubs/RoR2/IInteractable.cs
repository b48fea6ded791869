// Stand-in for the game (RoR2.IInteractable): something an Interactor can use.
namespace RoR2
{
    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
        int GetInteractablePriority(Interactor activator);
        bool ShouldSpawnLesserInteractionRewards(Interactor interactor);
    }
}
