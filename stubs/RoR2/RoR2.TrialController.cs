// Stand-in for the game's trial (Winnowing mission) controller.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class TrialController : MonoBehaviour
    {
        private TrialState state = TrialState.Waiting;

        public Vector3 pulseWaveOrigin;

        public Rng trialRNG { get; set; }

        public TrialState trialControllerState
        {
            get { return state; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { state = value; }
        }

        // Seeded from UnityEngine.Random.
        private void Awake()
        {
            trialRNG = new Rng((ulong)Random.Range(0, int.MaxValue));
        }
    }
}
