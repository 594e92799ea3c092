// Stand-in for the stage's teleporter: its holdout zone, boss director and boss group.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class TeleporterInteraction : MonoBehaviour
    {
        private static TeleporterInteraction current;

        public static TeleporterInteraction instance => current ? current : null;

        public CombatDirector bossDirector;
        public BossGroup bossGroup;

        public HoldoutZoneController holdoutZoneController { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            holdoutZoneController = GetComponent<HoldoutZoneController>();
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
