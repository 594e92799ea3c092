// Stand-in for the game's per-body part of a loadout: the chosen variant of each skill slot.
using System.Collections.Generic;

namespace RoR2
{
    public class BodyLoadoutManager
    {
        private readonly Dictionary<(BodyIndex, int), uint> variants = new();

        // 0 for a slot never set.
        public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
        {
            return variants.TryGetValue((bodyIndex, skillSlot), out var variant) ? variant : 0u;
        }

        public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant)
        {
            variants[(bodyIndex, skillSlot)] = variant;
        }

        // Copies this into target, as Loadout.Copy does.
        public void Copy(BodyLoadoutManager target)
        {
            target.variants.Clear();
            foreach (var pair in variants)
            {
                target.variants.Add(pair.Key, pair.Value);
            }
        }
    }
}
