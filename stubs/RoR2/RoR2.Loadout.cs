// Stand-in for the game's loadout: the chosen skill variants of every body.
namespace RoR2
{
    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        // Copies this loadout into target.
        public void Copy(Loadout target)
        {
            bodyLoadoutManager.Copy(target.bodyLoadoutManager);
        }
    }
}
