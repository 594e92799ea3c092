// Stand-in for the stage progression controller: end-of-stage Hallowed Shrine, page rewards and Wake.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Records effects as counters: HandleTeleporterCompleted adds a shrine only when a player's
    /// master inventory permanently holds a Hex-tier item, and the page reward and Wake methods
    /// just increment theirs.
    /// </summary>
    public class DLC4ProgressionController : MonoBehaviour
    {
        // Observable effects [driver-facing].
        public int hallowedShrinesSpawned;
        public int pageRewardRounds;
        public int pageRewardsSpawned;
        public int wakeSpawnAttempts;

        public static DLC4ProgressionController instance { get; set; }

        public DLC4CatastropheProvider catastropheProvider { get; set; }

        // The shrine spawns only while some player holds a Hex.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleTeleporterCompleted()
        {
            if (DoesAnyPlayerHaveHexes())
            {
                hallowedShrinesSpawned++;
            }
        }

        public bool DoesAnyPlayerHaveHexes()
        {
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                var inventory = player.master ? player.master.inventory : null;
                if (!inventory)
                {
                    continue;
                }
                for (var item = (ItemIndex)0; ItemCatalog.GetItemDef(item) is { } def; item++)
                {
                    if (def.tier == ItemTier.Hex && inventory.GetItemCountPermanent(item) > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RewardAllPlayersPages()
        {
            pageRewardRounds++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPageReward(Vector3 position, Quaternion? rotation, Vector3? velocity)
        {
            pageRewardsSpawned++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawnWake()
        {
            wakeSpawnAttempts++;
        }
    }
}
