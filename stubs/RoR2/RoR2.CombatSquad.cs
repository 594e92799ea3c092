// Stand-in for the game's combat squad: the masters fighting as one group (a boss group's members).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> members = new();

        // Members whose master still exists.
        public int memberCount
        {
            get
            {
                var count = 0;
                foreach (var member in members)
                {
                    if (member)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public bool ContainsMember(CharacterMaster master)
        {
            return members.Contains(master);
        }

        // Adds a member and tells the boss group on this object at once.
        public void AddMember(CharacterMaster master)
        {
            members.Add(master);
            var bossGroup = GetComponent<BossGroup>();
            if (bossGroup)
            {
                bossGroup.OnMemberAddedServer(master);
            }
        }
    }
}
