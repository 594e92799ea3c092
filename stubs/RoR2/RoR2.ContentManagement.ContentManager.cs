// Stand-in for the game's content manager: the loaded content the catalogs are built from.
namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static ItemDef[] _itemDefs = new ItemDef[0];
    }
}
