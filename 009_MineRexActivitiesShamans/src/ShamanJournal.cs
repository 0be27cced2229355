/*
 * Narrows a case's spirits to those whose evidence lists contain every evidence found so far.
 * Finding nothing leaves every resolvable spirit as a candidate.
 */
using System.Collections.Generic;
namespace MineRex.Activities.Shamans
{
    public static class ShamanJournal
    {
        public static List<SpiritDefinition> Candidates(ShamanPack pack, ShamanCase shamanCase, IEnumerable<ShamanEvidence> found)
        {
            HashSet<string> names = new HashSet<string>();
            // A name is added for every item in found, so an evidence value with no name
            // contributes an empty string.
            foreach (ShamanEvidence evidence in found) names.Add(ShamanIds.NameOf(evidence));
            List<SpiritDefinition> result = new List<SpiritDefinition>();
            foreach (string candidate in shamanCase.Spirits)
            {
                SpiritDefinition spirit = pack.FindSpirit(candidate);
                // Case entries that FindSpirit cannot resolve are skipped.
                if (spirit != null && names.IsSubsetOf(spirit.Evidence)) result.Add(spirit);
            }
            return result;
        }
    }
}
