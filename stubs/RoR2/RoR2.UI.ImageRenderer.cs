// Stand-in for the renderer that draws a UI image's texture.
using UnityEngine;

namespace RoR2.UI
{
    public class ImageRenderer : MonoBehaviour
    {
        public Texture texture { get; set; }
    }
}
