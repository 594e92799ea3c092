// Stand-in for the trial entrance's gong: a marker component.
using UnityEngine;

namespace RoR2
{
    public class TrialGongInteraction : MonoBehaviour
    {
    }
}
