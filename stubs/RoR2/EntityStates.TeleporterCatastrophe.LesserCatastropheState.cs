// Stand-in for the teleporter's entity state during an ordinary (lesser) catastrophe.
namespace EntityStates.TeleporterCatastrophe
{
    public class LesserCatastropheState
    {
    }
}
