// Stand-in for the engine scenes: one active scene; LoadScene makes a new one and destroys what DontDestroyOnLoad did not keep.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }

        public int handle { get; }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;

        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;

        public override bool Equals(object other) => other is Scene s && s.handle == handle;

        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new("init", lastHandle);

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Destroys the old roots and switches active at once, whereas Unity completes LoadScene
        /// only in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var roots = Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null && !g.kept).ToArray();
            foreach (var go in roots)
            {
                Object.Destroy(go);
            }
            active = new Scene(sceneName, ++lastHandle);
        }
    }
}
