// Stand-in for the Shrine of Compulsion: a marker component.
using UnityEngine;

namespace RoR2
{
    public class ShrineCompulsionBehaviour : MonoBehaviour
    {
    }
}
