// Stand-in for the game's kill rewards on a body (experience and gold).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DeathRewards : MonoBehaviour
    {
        // Rewards paid [driver-facing].
        public int rewardCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKilledServer(DamageReport damageReport)
        {
            rewardCount++;
        }
    }
}
