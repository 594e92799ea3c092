// Stand-in for the game's level label: shows its body's level in the text label on the same object.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class LevelText : MonoBehaviour
    {
        public CharacterBody source;
        public TextLabel targetText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (source && targetText)
            {
                targetText.text = Mathf.FloorToInt(source.level).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
