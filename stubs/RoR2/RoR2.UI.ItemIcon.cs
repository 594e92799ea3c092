// Stand-in for the game's inventory item icon.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class ItemIcon : MonoBehaviour
    {
        public Image asyncRawImage;

        public ItemIndex itemIndex { get; private set; } = ItemIndex.None;

        private void Awake()
        {
            if (!asyncRawImage)
            {
                asyncRawImage = GetComponentInChildren<Image>();
            }
            if (!asyncRawImage)
            {
                asyncRawImage = gameObject.AddComponent<Image>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemIndex(SetItemIndexArgs args)
        {
            // Only stores the index here; the game's icon also updates its item image.
            itemIndex = args.itemIndex;
        }

        public struct SetItemIndexArgs
        {
            public ItemIndex itemIndex;
        }
    }
}
