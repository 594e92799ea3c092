// Stand-in for what a purchase costs; TreasureCacheItem is a Rusty Key lockbox.
namespace RoR2
{
    public enum CostType
    {
        None,
        Money,
        TreasureCacheItem
    }
}
