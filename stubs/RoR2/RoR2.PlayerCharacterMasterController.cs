// Stand-in for the game's player controller: one per player, on the player's master object.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> liveInstances = new List<PlayerCharacterMasterController>();

        // A snapshot, so a player added while a caller walks the list does not break the walk.
        public static IReadOnlyList<PlayerCharacterMasterController> instances => liveInstances.ToArray();

        // A local player is connected; set false to play a disconnected one.
        public bool isConnected { get; set; } = true;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable()
        {
            if (!liveInstances.Contains(this))
            {
                liveInstances.Add(this);
            }
        }

        private void OnDisable()
        {
            liveInstances.Remove(this);
        }

        private void OnDestroy()
        {
            liveInstances.Remove(this);
        }
    }
}
