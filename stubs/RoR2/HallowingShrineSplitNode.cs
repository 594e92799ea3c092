// Stand-in for the node on a Hallowed Shrine; its presence makes the shrine a Hex shrine.
using UnityEngine;

public class HallowingShrineSplitNode : MonoBehaviour
{
    // [driver-facing]
    public bool isOpen = true;

    public void Close()
    {
        isOpen = false;
    }

    public void Open()
    {
        isOpen = true;
    }
}
