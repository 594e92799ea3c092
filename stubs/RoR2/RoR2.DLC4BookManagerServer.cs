// Stand-in for the server's cursed book manager.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class DLC4BookManagerServer
    {
        // Books spawned [driver-facing].
        public int booksSpawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalSpawnBook()
        {
            booksSpawned++;
        }
    }
}
