// Stand-in for the reward tree's opening state.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.NkuhanaChest
{
    public class OpenPageReward
    {
        // The tree's object.
        public GameObject gameObject { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter()
        {
        }
    }
}
