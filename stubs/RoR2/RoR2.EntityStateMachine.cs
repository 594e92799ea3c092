// Stand-in for the game's entity state machine: only whether it sits in its main state.
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        // [driver-facing]
        public bool inMainState = true;

        public bool IsInMainState()
        {
            return inMainState;
        }
    }
}
