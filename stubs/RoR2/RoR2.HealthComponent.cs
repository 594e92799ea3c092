// Stand-in for the game's health component of a body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Keeps health and shield; SerializedSuicide zeroes both and reports the death to
    /// ReaperSceneExitManager, with team Player when no master exists.
    /// </summary>
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float globalDeathEventChanceCoefficient = 1f;

        public bool alive => health > 0f;

        // [driver-facing setter]
        public float fullHealth { get; set; }

        public float Networkhealth
        {
            get => health;
            set => health = value;
        }

        public float Networkshield
        {
            get => shield;
            set => shield = value;
        }

        // Kills the body and reports its death to the scene exit manager.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SerializedSuicide()
        {
            health = 0f;
            shield = 0f;
            var body = GetComponent<CharacterBody>();
            var master = body ? body.master : null;
            ReaperSceneExitManager.HandleCharacterDeath(new DamageReport
            {
                victim = this,
                victimBody = body,
                victimMaster = master,
                victimTeamIndex = master ? master.teamIndex : TeamIndex.Player
            });
        }
    }
}
