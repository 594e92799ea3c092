// Stand-in for the game's interaction event: counts the interactions it was told about.
namespace RoR2
{
    public class InteractEvent
    {
        // [driver-facing]
        public int invokeCount;

        public void Invoke(Interactor interactor)
        {
            invokeCount++;
        }
    }
}
