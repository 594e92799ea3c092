// Stand-in for the game's holdout zone (the teleporter's charging area): listeners may change its charge rate.
using UnityEngine;

namespace RoR2
{
    public class HoldoutZoneController : MonoBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);

        public event CalcChargeRateDelegate calcChargeRate;

        // Lets every listener adjust the rate and returns the result [driver-facing].
        public float CalculateChargeRate(float rate)
        {
            calcChargeRate?.Invoke(ref rate);
            return rate;
        }
    }
}
