// Stand-in for the stage's catastrophe provider: decides the teleporter's catastrophes and spawns the lesser ones.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DLC4CatastropheProvider : MonoBehaviour
    {
        private bool shouldDoMajorCatastrophe;

        public SpawnCard majorCatastropheSpawner;
        public float majorCatastropheBaseWeight;
        public float additionalWeightPerExtraPage;
        public GameObject _lesserCatastropheInstance;

        // Carries a DLC4LesserCatastropheController [driver-facing].
        public GameObject lesserCatastrophePrefab;

        // The major catastrophe's object [driver-facing]; with none, no major catastrophe starts.
        public GameObject majorCatastrophePrefab;

        // The two weights as HandleCatastrophesServer read them [driver-facing].
        public float lastBaseWeight;
        public float lastPageWeight;

        public bool NetworkshouldDoMajorCatastrophe
        {
            get => shouldDoMajorCatastrophe;
            set => shouldDoMajorCatastrophe = value;
        }

        public bool HasSpawnedMajorCatastrophe { get; private set; }

        // Starts the major catastrophe when one is due.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCatastrophesServer(TeleporterInteraction teleporter)
        {
            lastBaseWeight = majorCatastropheBaseWeight;
            lastPageWeight = additionalWeightPerExtraPage;
            if (shouldDoMajorCatastrophe && majorCatastrophePrefab)
            {
                Instantiate(majorCatastrophePrefab, teleporter.transform.position, Quaternion.identity);
                HasSpawnedMajorCatastrophe = true;
            }
        }

        // Spawns the lesser catastrophe object (an inactive prefab comes out active), which will run count effects.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnLesserCatastrophesServer(int count, bool fromMajorCatastrophe)
        {
            if (!lesserCatastrophePrefab)
            {
                return;
            }
            _lesserCatastropheInstance = Instantiate(lesserCatastrophePrefab, transform.position, Quaternion.identity);
            _lesserCatastropheInstance.SetActive(true);
            var controller = _lesserCatastropheInstance.GetComponent<DLC4LesserCatastropheController>();
            if (controller)
            {
                controller.catastropheCount = count;
            }
        }

        // The state is the teleporter's current entity state.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleLesserCatastrophesServer(object state)
        {
        }
    }
}
