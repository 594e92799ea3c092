// Stand-in for the game's Wake spawner; a marker component.
using UnityEngine;

namespace RoR2
{
    public class WakeSpawner : MonoBehaviour
    {
    }
}
