// Stand-in for the artifact manager that sends a hostile copy of a player at that player.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Artifacts
{
    public class DoppelgangerInvasionManager
    {
        // Spawns a monster master with the owner's body prefab at the owner's body, through the director.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateDoppelganger(CharacterMaster owner, Rng rng)
        {
            var template = new GameObject(owner.name + "Doppelganger", typeof(Inventory), typeof(CharacterMaster));
            var master = template.GetComponent<CharacterMaster>();
            master.bodyPrefab = owner.bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            var card = ScriptableObject.CreateInstance<DoppelgangerSpawnCard>();
            card.prefab = template;
            var body = owner.GetBody();
            var rule = new DirectorPlacementRule { spawnOnTarget = body ? body.transform : null };
            try
            {
                DirectorCore.TrySpawnObject(new DirectorSpawnRequest(card, rule, rng));
            }
            finally
            {
                Object.Destroy(template);
                Object.Destroy(card);
            }
        }
    }
}
