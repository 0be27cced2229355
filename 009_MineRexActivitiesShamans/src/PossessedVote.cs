/*
 * Scores a vote in which players name who they think is possessed. votes maps voter id to accused
 * id. The possessed player's own vote is excluded from both the tally and the check that everyone
 * voted. A correct majority earns each teammate TeamBonus, and otherwise the possessed player
 * earns PossessedBonus.
 */
using System.Collections.Generic;

namespace MineRex.Activities.Shamans
{
    public static class PossessedVote
    {
        public const int TeamBonus = 50;
        public const int PossessedBonus = 100;

        public static bool Guessed(IReadOnlyDictionary<int, int> votes, int possessedId)
        {
            var pool = 0;
            var agreed = 0;
            foreach (var vote in votes)
            {
                if (vote.Key == possessedId)
                {
                    continue;
                }

                pool++;
                if (vote.Value == possessedId)
                {
                    agreed++;
                }
            }

            // A strict majority is needed: 2 of 4 is not enough, 3 of 4 is. An empty pool is never
            // guessed.
            return pool > 0 && agreed * 2 > pool;
        }

        public static int BonusFor(int clientId, int possessedId, bool guessed)
        {
            if (clientId == possessedId)
            {
                return guessed ? 0 : PossessedBonus;
            }

            return guessed ? TeamBonus : 0;
        }

        public static bool AllVoted(IReadOnlyDictionary<int, int> votes, IReadOnlyList<int> participants, int possessedId)
        {
            foreach (var id in participants)
            {
                if (id != possessedId && !votes.ContainsKey(id))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
