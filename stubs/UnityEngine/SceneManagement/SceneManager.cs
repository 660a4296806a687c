// Stand-in for Unity's SceneManager (UnityEngine.SceneManagement), written from the game's callers: the active scene,
// sceneLoaded, and LoadScene, which destroys every object not kept by DontDestroyOnLoad and loads the empty scene again.
// The [RuntimeInitializeOnLoadMethod] hooks run once, at start, as in Unity.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static bool s_Loaded;
        static int s_Handle;
        static Scene s_Active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return s_Active; }

        public static void LoadScene(int sceneBuildIndex)
        {
            foreach (GameObject root in GameObject.LiveRoots())
                if (!root.m_DontDestroyOnLoad && root.transform.parent == null) Object.DestroyNow(root);
            LoadFirstScene();
        }

        // The player's start, between BeforeSceneLoad and AfterSceneLoad: the empty scene is loaded and sceneLoaded
        // raised.
        internal static void LoadFirstScene()
        {
            s_Active = new Scene(++s_Handle, 0, "Main");
            s_Loaded = true;
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(s_Active, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
