// Stand-in for the teleporter's entity state during a major catastrophe (its namespace marks it as major).
namespace EntityStates.TeleporterCatastrophe.DLC4.Teleporter
{
    public class MajorCatastropheState
    {
    }
}
