// Stand-in for the engine physics: no colliders, so rays and lines hit nothing; LayerMask names from a small fixed table.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }
    }

    /// <summary>
    /// Raycast and Linecast always report no hit here, unlike Unity, which tests scene colliders.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            return layerName switch
            {
                "Default" => 0,
                "World" => 11,
                _ => -1
            };
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
