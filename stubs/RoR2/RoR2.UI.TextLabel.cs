// Stand-in for the game's UI text label.
using UnityEngine;

namespace RoR2.UI
{
    public class TextLabel : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;

        public bool richText { get; set; }
    }
}
