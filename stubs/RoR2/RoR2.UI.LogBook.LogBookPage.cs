// Stand-in for the logbook page that shows one entry.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public class LogBookPage : MonoBehaviour
    {
        public Image asyncIconImage;

        private void Awake()
        {
            if (!asyncIconImage)
            {
                asyncIconImage = GetComponentInChildren<Image>();
            }
            if (!asyncIconImage)
            {
                asyncIconImage = gameObject.AddComponent<Image>();
            }
        }

        /// <summary>
        /// Empty here; the game's page shows the given entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEntry(EntryStatus status, Entry entry)
        {
        }
    }
}
