// Stand-in for the page potential placed on stages.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PagePotentialPicker : MonoBehaviour
    {
        public bool started;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            started = true;
        }
    }
}
