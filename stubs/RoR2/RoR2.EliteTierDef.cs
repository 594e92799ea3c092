// Stand-in for the game's elite tier: the elites a combat director may pick together.
namespace RoR2
{
    public class EliteTierDef
    {
        public EliteDef[] eliteTypes;
    }
}
