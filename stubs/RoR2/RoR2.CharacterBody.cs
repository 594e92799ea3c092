// Stand-in for the game's character body: the living, moving part of a character, owned by its master.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private readonly List<BuffDef> buffs = new List<BuffDef>();

        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;

        // Stats that RecalculateStats derives from the level [driver-facing].
        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseDamage;
        public float levelDamage;
        public float maxHealth;
        public float damage;

        public CharacterMaster master { get; set; }

        public Inventory inventory => master ? master.inventory : null;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public Vector3 corePosition => transform.position;

        public Vector3 footPosition => transform.position;

        public float level { get; set; } = 1f;

        public bool isElite { get; set; }

        public void AddBuff(BuffDef buffDef)
        {
            buffs.Add(buffDef);
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return buffs.Contains(buffDef);
        }

        // Growth is written as "level - 1f" at exactly two places; a patch rewrites both.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            maxHealth = baseMaxHealth + levelMaxHealth * (level - 1f);
            damage = baseDamage + levelDamage * (level - 1f);
        }

        // Gives each skill slot the skill of the loadout's chosen variant.
        public void SetLoadoutServer(Loadout loadout)
        {
            var locator = skillLocator;
            if (!locator)
            {
                return;
            }
            var skills = locator.AllSkills;
            for (var i = 0; i < skills.Length; i++)
            {
                var variants = skills[i].skillFamily ? skills[i].skillFamily.variants : null;
                var variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i);
                if (variants != null && variant < variants.Length)
                {
                    skills[i].SetBaseSkill(variants[variant].skillDef);
                }
            }
        }
    }
}
