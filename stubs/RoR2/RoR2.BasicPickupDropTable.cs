// Stand-in for the game's tier-weighted drop table.
namespace RoR2
{
    public class BasicPickupDropTable : PickupDropTable
    {
    }
}
