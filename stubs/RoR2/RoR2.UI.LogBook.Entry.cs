// Stand-in for one logbook entry (for items, extraData is the item's boxed PickupIndex).
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public class Entry
    {
        public object extraData;
        public Color color;
        public Texture bgTexture;
    }
}
