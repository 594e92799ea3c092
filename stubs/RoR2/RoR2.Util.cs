// Stand-in for the game's utility class: sound playback.
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        public static void PlaySound(string soundString, GameObject gameObject)
        {
        }
    }
}
