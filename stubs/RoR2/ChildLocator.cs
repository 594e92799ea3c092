// Stand-in for the game's child locator: finds a named child transform.
using UnityEngine;

public class ChildLocator : MonoBehaviour
{
    // The first descendant with that name, or null.
    public Transform FindChild(string childName)
    {
        return Find(transform, childName);
    }

    private static Transform Find(Transform parent, string childName)
    {
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }
            var found = Find(child, childName);
            if (found)
            {
                return found;
            }
        }
        return null;
    }
}
