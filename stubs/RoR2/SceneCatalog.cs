// Stand-in for the game (RoR2.SceneCatalog): the stages; mostRecentSceneDef is the stage now loaded.
namespace RoR2
{
    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; set; }
    }
}
