// Stand-in for the game's answer to "can this interactor use it now".
namespace RoR2
{
    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }
}
