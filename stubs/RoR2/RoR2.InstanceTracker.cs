// Stand-in for the game's instance tracker: the live instances of a component type.
using System;
using System.Collections;

namespace RoR2
{
    public static class InstanceTracker
    {
        public static IEnumerable FindInstancesEnumerable(Type type)
        {
            return UnityEngine.Object.FindObjectsOfType(type);
        }
    }
}
