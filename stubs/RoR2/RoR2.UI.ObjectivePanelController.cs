// Stand-in for the game's objective panel: a row (tracker) per objective source of the viewed master.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2.UI
{
    public class ObjectivePanelController
    {
        // The game's own objectives are added here; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GetObjectiveSources(CharacterMaster master, List<ObjectiveSourceDescriptor> output)
        {
        }

        // Builds the rows for a master: one tracker of each source's objectiveType [driver-facing].
        public static List<ObjectiveTracker> BuildObjectiveTrackers(CharacterMaster master)
        {
            var sources = new List<ObjectiveSourceDescriptor>();
            GetObjectiveSources(master, sources);
            var trackers = new List<ObjectiveTracker>();
            foreach (var source in sources)
            {
                if (source.objectiveType == null)
                {
                    continue;
                }
                var tracker = (ObjectiveTracker)Activator.CreateInstance(source.objectiveType, true);
                tracker.sourceDescriptor = source;
                trackers.Add(tracker);
            }
            return trackers;
        }

        public struct ObjectiveSourceDescriptor
        {
            public CharacterMaster master;
            public UnityEngine.Object source;
            public Type objectiveType;
        }

        public class ObjectiveTracker
        {
            public ObjectiveSourceDescriptor sourceDescriptor;

            // The row's text; the stand-in's own trackers have none.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GetString()
            {
                return string.Empty;
            }
        }

        private class FinishTeleporterObjectiveTracker : ObjectiveTracker
        {
        }

        private class DefeatSolusWing : ObjectiveTracker
        {
        }
    }
}
