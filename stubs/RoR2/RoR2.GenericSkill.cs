// Stand-in for the game's skill slot on a body: its family of variants and its current skill.
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily { get; set; }

        public SkillDef baseSkill { get; private set; }

        public void SetBaseSkill(SkillDef skillDef)
        {
            baseSkill = skillDef;
        }
    }
}
