// Stand-in for the game's effect manager: keeps every effect it was asked to play.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class EffectManager
    {
        // [driver-facing]
        public static readonly List<GameObject> effects = new List<GameObject>();

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            effects.Add(effectPrefab);
        }
    }
}
