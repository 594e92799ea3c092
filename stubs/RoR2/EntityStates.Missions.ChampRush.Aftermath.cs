// Stand-in for the state entered after the Anima Harvester is beaten.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Missions.ChampRush
{
    public class Aftermath
    {
        public Transform altar;
        public Transform transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter()
        {
        }
    }
}
