// Stand-in for a logbook category: sets up the tiles of its entries.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public class CategoryDef
    {
        // The game fills the tile from the entry here; the stand-in tile keeps what it has.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeDefault(GameObject gameObject, Entry entry, EntryStatus status)
        {
        }
    }
}
