// Stand-in for one lesser catastrophe effect a catastrophe controller may run.
namespace RoR2
{
    public class CatastropheEffect
    {
        public float weight = 1f;
        public bool isMajorCatastropheValid;
    }
}
