// Stand-in for the game's interactor: the component on a body that uses interactables.
using UnityEngine;

namespace RoR2
{
    public class Interactor : MonoBehaviour
    {
    }
}
