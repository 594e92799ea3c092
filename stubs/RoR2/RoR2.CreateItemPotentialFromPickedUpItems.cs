// Stand-in for the game's end-reward spawner that offers items picked up earlier in the scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CreateItemPotentialFromPickedUpItems : BaseCreatePickupDroplet
    {
        public List<PickupIndex> _pickedUpItems = new List<PickupIndex>();
        public GeneratedReward generatedReward = new GeneratedReward();
        public int basePickupCount = 1;
        public bool scaleWithPlayerCount;
        public int maxOptions = 3;
        public ItemRewardStorage itemRewardStorageType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPickupPickedUp(CharacterBody body, UniquePickup pickup)
        {
            _pickedUpItems.Add(pickup.pickupIndex);
        }

        protected override int GetSpawnCount()
        {
            return scaleWithPlayerCount ? basePickupCount * PlayerCharacterMasterController.instances.Count : basePickupCount;
        }

        // The first maxOptions distinct picked-up items, as a new array.
        protected override void GenerateReward()
        {
            generatedReward.options = _pickedUpItems.Distinct().Take(maxOptions)
                .Select(index => new PickupPickerController.Option { pickup = new UniquePickup(index), available = true })
                .ToArray();
        }

        // Spawns a picker offering exactly the generated array.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void SpawnDroplet()
        {
            var picker = new GameObject("PickupPicker").AddComponent<PickupPickerController>();
            picker.transform.position = transform.position;
            picker.SetOptionsServer(generatedReward.options);
        }
    }
}
