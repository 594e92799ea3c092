// Stand-in for the game's global event manager: damage and death events.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        // Death procs triggered [driver-facing].
        public int deathProcCount;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        // The game's listeners hear of the damage here; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ServerDamageDealt(DamageReport damageReport)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerCharacterDeathProc(DamageReport damageReport)
        {
            deathProcCount++;
        }
    }
}
