// Stand-in for the handle of an asynchronously loaded sprite.
using UnityEngine;

namespace RoR2.UI
{
    public struct SpriteHandle
    {
        public Sprite Result { get; set; }
    }
}
