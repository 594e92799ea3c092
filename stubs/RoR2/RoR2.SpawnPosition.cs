// Stand-in for the position the director found for a spawn request.
using UnityEngine;

namespace RoR2
{
    public struct SpawnPosition
    {
        public Vector3 position;
    }
}
