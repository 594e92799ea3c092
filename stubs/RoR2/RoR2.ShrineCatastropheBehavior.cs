// Stand-in for the Shrine of Descent, which starts a major catastrophe when used.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class ShrineCatastropheBehavior : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateMajorCatastrophe()
        {
        }
    }
}
