// Stand-in for the shrine controller that drains items and drops a multiple-choice reward.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DrainItemsAndDropMultiChoicePotentialController : MonoBehaviour
    {
        public bool Available = true;
        public EntityStateMachine stateMachine;
        // Carries a PickupPickerController.
        public GameObject potentialPrefab;
        public Transform dropOrigin;
        public Vector3 dropVelocity;
        public InteractEvent OnInteractServer = new InteractEvent();
        public string contextToken = "DRAIN_ITEMS_CONTEXT";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(Interactor activator)
        {
            return Available ? Interactability.Available : Interactability.Disabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            if (Available)
            {
                OnInteractServer?.Invoke(activator);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetContextString(Interactor activator)
        {
            return contextToken;
        }
    }
}
