// Stand-in for UnityEngine.SceneManagement (engine not available here): the plug-in only imports the namespace
// and calls nothing in it, so it holds one empty type.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
