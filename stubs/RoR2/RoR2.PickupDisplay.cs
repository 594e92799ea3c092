// Stand-in for the game's pickup display: shows the model of the pickup it holds.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Shows a pickup as a child model: SetPickupIndex stores the index and hidden flag, then
    /// RebuildModel destroys the old model and, unless hidden or given one, builds a new one.
    /// </summary>
    public class PickupDisplay : MonoBehaviour
    {
        private PickupIndex pickupIndex = PickupIndex.none;

        public bool hidden;

        public GameObject modelObject;

        public Vector3 localModelPivotPosition { get; set; }

        public void SetPickupIndex(PickupIndex newPickupIndex, bool newHidden = false)
        {
            pickupIndex = newPickupIndex;
            hidden = newHidden;
            RebuildModel(null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PickupIndex GetPickupIndex()
        {
            return pickupIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyModel()
        {
            if (modelObject)
            {
                Destroy(modelObject);
            }
            modelObject = null;
        }

        // Uses the model passed in, or else builds one from the item's pickup model (an empty
        // object when the item has none).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildModel(GameObject modelObjectOverride = null)
        {
            DestroyModel();
            if (modelObjectOverride)
            {
                modelObject = modelObjectOverride;
                return;
            }
            if (hidden)
            {
                return;
            }
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            ItemDef item = def != null ? ItemCatalog.GetItemDef(def.itemIndex) : null;
            GameObject prefab = item ? item.pickupModelPrefab : null;
            modelObject = prefab ? Instantiate(prefab, transform, false) : new GameObject("PickupModel");
            modelObject.transform.SetParent(transform, false);
            modelObject.transform.localPosition = localModelPivotPosition;
        }
    }
}
