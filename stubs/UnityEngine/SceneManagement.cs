// Stand-in for UnityEngine.SceneManagement (engine not available here): one named active scene; LoadScene destroys
// the root objects not kept by DontDestroyOnLoad and raises activeSceneChanged.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene s_active = new Scene { name = "" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => s_active;
        public static void LoadScene(string sceneName)
        {
            foreach (Object o in Object.s_live.ToArray())
                if (o is GameObject g && !g.m_destroyed && g.m_transform.m_parent == null && !g.m_dontDestroyOnLoad) Object.DestroyImmediate(g);
            Scene old = s_active;
            s_active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, s_active);
        }
    }
}
