// Stand-in for the game's kind of scene.
namespace RoR2
{
    public enum SceneType
    {
        Stage,
        Intermission
    }
}
