// Stand-in for the game's body catalog: the body prefabs by body index.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        // Index i holds the prefab of (BodyIndex)i [driver-facing].
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        // The prefab's skill slots in component order (the order of SkillLocator.AllSkills), or null.
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            var i = (int)bodyIndex;
            return i >= 0 && i < bodyPrefabs.Count && bodyPrefabs[i] ? bodyPrefabs[i].GetComponents<GenericSkill>() : null;
        }
    }
}
