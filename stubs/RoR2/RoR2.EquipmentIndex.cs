// Stand-in for the game's equipment index; catalogued equipment counts up from 0.
namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1
    }
}
