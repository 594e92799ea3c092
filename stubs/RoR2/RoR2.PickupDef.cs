// Stand-in for the game's pickup definition: what a pickup index stands for.
namespace RoR2
{
    public class PickupDef
    {
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public KeyItemIndex keyItemIndex = KeyItemIndex.None;
    }
}
