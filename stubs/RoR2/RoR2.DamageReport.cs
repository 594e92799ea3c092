// Stand-in for the game's damage report: who was hit.
namespace RoR2
{
    public class DamageReport
    {
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex;
    }
}
