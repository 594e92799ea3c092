// Stand-in for a scripted boss encounter: spawns its members through the director into the boss group's squad.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class ScriptedCombatEncounter : MonoBehaviour
    {
        // The members, spawned in order at this object's position [driver-facing].
        public SpawnCard[] spawns = new SpawnCard[0];

        public Rng rng;

        // Seeded from UnityEngine.Random.
        private void Awake()
        {
            rng = new Rng((ulong)Random.Range(0, int.MaxValue));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn()
        {
            ForceSpawn(spawns.Length);
        }

        // Spawns up to count members; each spawned master joins the squad of the boss group here.
        public void ForceSpawn(int count)
        {
            BossGroup bossGroup = GetComponent<BossGroup>();
            CombatSquad squad = bossGroup ? bossGroup.combatSquad : null;
            for (int i = 0; i < spawns.Length && i < count; i++)
            {
                var rule = new DirectorPlacementRule { placementMode = PlacementMode.Direct, position = transform.position };
                GameObject spawned = DirectorCore.TrySpawnObject(new DirectorSpawnRequest(spawns[i], rule, rng));
                CharacterMaster master = spawned ? spawned.GetComponent<CharacterMaster>() : null;
                if (master && squad)
                {
                    squad.AddMember(master);
                }
            }
        }
    }
}
