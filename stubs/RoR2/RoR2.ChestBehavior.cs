// Stand-in for the game's chest behaviour; pickups remember the chest they came from.
using UnityEngine;

namespace RoR2
{
    public class ChestBehavior : MonoBehaviour
    {
    }
}
