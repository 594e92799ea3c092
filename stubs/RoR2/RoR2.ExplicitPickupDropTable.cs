// Stand-in for the game's drop table with a listed pool.
namespace RoR2
{
    public class ExplicitPickupDropTable : PickupDropTable
    {
    }
}
