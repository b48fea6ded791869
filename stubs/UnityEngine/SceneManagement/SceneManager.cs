// Stand-in for the game engine (UnityEngine.SceneManagement): only the namespace is named (a using line).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
