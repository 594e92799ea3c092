// Stand-in for the game's logbook entry status.
namespace RoR2.UI.LogBook
{
    public enum EntryStatus
    {
        Locked,
        Available,
        New
    }
}
