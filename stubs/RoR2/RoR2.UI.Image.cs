// Stand-in for the game's UI image that loads its sprite asynchronously and draws it through a renderer.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class Image : MonoBehaviour
    {
        public ImageRenderer renderer;
        // The sprite once loaded (Result stays null until then).
        public SpriteHandle spriteAoDR;

        private void Awake()
        {
            if (!renderer)
            {
                renderer = GetComponent<ImageRenderer>();
            }
            if (!renderer)
            {
                renderer = gameObject.AddComponent<ImageRenderer>();
            }
        }

        // Called when the sprite has loaded: keeps it and draws its texture.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpriteFound(Sprite sprite)
        {
            spriteAoDR.Result = sprite;
            if (renderer)
            {
                renderer.texture = sprite ? sprite.texture : null;
            }
        }
    }
}
