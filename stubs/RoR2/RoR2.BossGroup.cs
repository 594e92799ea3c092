// Stand-in for the game's boss group: the boss fight whose members are the combat squad on the same object.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BossGroup : MonoBehaviour
    {
        // Calls of OnMemberDefeatedServer [driver-facing].
        public int defeatedMemberCount;

        public CombatSquad combatSquad => GetComponent<CombatSquad>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMemberDefeatedServer(CharacterMaster memberMaster, DamageReport damageReport)
        {
            defeatedMemberCount++;
        }

        // Called by the squad when a member joins.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMemberAddedServer(CharacterMaster memberMaster)
        {
        }
    }
}
