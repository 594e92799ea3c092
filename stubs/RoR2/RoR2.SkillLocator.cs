// Stand-in for the game's skill locator: the body's skill slots, in component order.
using UnityEngine;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill[] AllSkills => GetComponents<GenericSkill>();
    }
}
