// Stand-in for the base state of a multi-phase boss fight; each phase has its own boss group.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterPhaseBaseState
    {
        public BossGroup phaseBossGroup;

        // Subclasses that override this call base.OnEnter() first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnter()
        {
        }
    }
}
