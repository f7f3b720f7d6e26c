// Stand-in for UnityEngine.SceneManagement (plain, written from the plugin's calls; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name => SceneManager.names.TryGetValue(handle, out string n) ? n : null;
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle == SceneManager.DontDestroyHandle || handle == SceneManager.active;
        public GameObject[] GetRootGameObjects() { int h = handle; return Host.Roots().FindAll(g => g.m_Scene.handle == h).ToArray(); }
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = 1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { 1, "DontDestroyOnLoad" }, { 2, "title" } };
        internal static int active = 2;

        public static Scene GetActiveScene() => new Scene { handle = active };

        // Loads a scene by name: the objects of the previous active scene go, DontDestroyOnLoad objects stay.
        public static void LoadScene(string sceneName)
        {
            int previous = active;
            foreach (GameObject root in Host.Roots())
                if (root.m_Scene.handle == previous) Host.DestroyNow(root);
            active = names.Count + 1;
            names[active] = sceneName;
        }
    }
}
