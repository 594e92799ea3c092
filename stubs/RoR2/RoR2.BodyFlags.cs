// Stand-in for the game's body flags.
using System;

namespace RoR2
{
    [Flags]
    public enum BodyFlags
    {
        None = 0,
        Buddha = 1
    }
}
