// Stand-in for a reward spawner's generated reward: the options of the next droplet.
namespace RoR2
{
    public class GeneratedReward
    {
        public PickupPickerController.Option[] options;
    }
}
