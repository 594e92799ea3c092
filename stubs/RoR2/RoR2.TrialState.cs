// Stand-in for the states of a trial (the Winnowing mission).
namespace RoR2
{
    public enum TrialState
    {
        Waiting,
        InProgress,
        MissionComplete,
        MissionFailure
    }
}
