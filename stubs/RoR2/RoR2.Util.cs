// Stand-in for the game's utility class: sound playback, recorded.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        // Every sound played, in order [driver-facing].
        public static readonly List<(string sound, GameObject source)> playedSounds = new();

        public static void PlaySound(string soundString, GameObject gameObject)
        {
            playedSounds.Add((soundString, gameObject));
        }
    }
}
