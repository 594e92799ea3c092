// Stand-in for the base of the game's reward spawners: spawns its rewards one droplet at a time.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BaseCreatePickupDroplet : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPickupsServer()
        {
            var count = GetSpawnCount();
            for (var i = 0; i < count; i++)
            {
                GenerateReward();
                SpawnDroplet();
            }
        }

        protected virtual int GetSpawnCount()
        {
            return 1;
        }

        protected virtual void GenerateReward()
        {
        }

        protected virtual void SpawnDroplet()
        {
        }
    }
}
