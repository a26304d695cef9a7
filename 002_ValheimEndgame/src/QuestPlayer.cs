/*
 * Holds one quest player's record: ids, completed tiers, claimed tier rewards and encounter
 * rewards.
 */
using System;
using System.Collections.Generic;

namespace ValheimEndgame
{
    public sealed class QuestClaim
    {
        public string Transaction { get; set; } = "";
        public int Tier { get; set; }
        public bool Delivered { get; set; }
        public List<QuestReward> Rewards { get; set; } = new List<QuestReward>();
    }

    public sealed class QuestPlayer
    {
        public long Id { get; set; }
        public string Account { get; set; } = "";
        public HashSet<int> Completed { get; set; } = new HashSet<int>();
        public List<QuestClaim> Claims { get; set; } = new List<QuestClaim>();
        public List<EncounterReward> EncounterRewards { get; set; } = new List<EncounterReward>();
        /// <summary>
        /// Counts consecutive completed tiers starting at 1, capped at 15. For example, Completed
        /// {1, 2, 4} gives 2, and an empty set gives 0.
        /// </summary>
        internal int ProgressTier()
        {
            int tier = 0;
            while (tier < 15 && Completed.Contains(tier + 1)) tier++;
            return tier;
        }
    }
}
