// Stand-in for the game's HUD slot of a key item.
using System.Runtime.CompilerServices;

namespace RoR2.UI
{
    public class KeyItemIcon
    {
        // The game adjusts a slot's display here; the stand-in leaves it as given.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ModifyDisplayData(ref DisplayData displayData)
        {
        }

        public struct DisplayData
        {
            public KeyItemDef keyItemDef;
            public bool hideIcon;
        }
    }
}
