// Stand-in for Unity's Scene (UnityEngine.SceneManagement), written from the game's callers. There is one scene: the
// empty one the game builds its world in.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int m_Handle;
        readonly int m_BuildIndex;
        readonly string m_Name;

        internal Scene(int handle, int buildIndex, string name)
        {
            m_Handle = handle;
            m_BuildIndex = buildIndex;
            m_Name = name;
        }

        public int handle => m_Handle;

        public int buildIndex => m_BuildIndex;

        public string name => m_Name;

        public bool isLoaded => m_Handle != 0 && SceneManager.s_Loaded;

        public bool IsValid() { return m_Handle != 0; }
    }
}
