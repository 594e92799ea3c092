// Stand-in for the engine clock and loop: FixedStep advances fixedTime, runs FixedUpdate and resumes coroutines.
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float fixedTime { get; set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// Always equal to fixedTime here; Unity returns fixedTime only when read inside
        /// FixedUpdate.
        /// </summary>
        public static float time => fixedTime;

        public static void FixedStep()
        {
            fixedTime += fixedDeltaTime;
            var routines = Coroutine.Running.ToArray();
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b.isActiveAndEnabled && b.HasLifecycle("FixedUpdate"))
                {
                    b.CallLifecycle("FixedUpdate");
                }
            }
            foreach (var c in routines)
            {
                c.Step();
            }
        }
    }
}
