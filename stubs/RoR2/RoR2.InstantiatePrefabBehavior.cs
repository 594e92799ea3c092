// Stand-in for the game's scene behaviour that instantiates a prefab at a target.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class InstantiatePrefabBehavior : MonoBehaviour
    {
        public GameObject prefab;
        public Transform targetTransform;

        // At targetTransform, or at this object when it has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject InstantiatePrefab()
        {
            if (!prefab)
            {
                return null;
            }
            var target = targetTransform ? targetTransform : transform;
            return Instantiate(prefab, target.position, target.rotation);
        }
    }
}
