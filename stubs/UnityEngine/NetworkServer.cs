// Stand-in for the engine network server: a settable active flag; Spawn lets the object live, Destroy destroys it.
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spawn(GameObject obj)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}
