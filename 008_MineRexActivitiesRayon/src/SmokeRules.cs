/*
 * Turns a smoke choice and its situation into an outcome; a nearby friend or an escape gives
 * LostInterest before the choice is checked.
 */
namespace MineRex.Activities.Rayon
{
    public static class SmokeRules
    {
        public static SmokeOutcome Resolve(
            SmokeChoice choice, bool friendNear, bool escaped, float roll, float talkChance, float noSmokeShoveChance)
        {
            if (friendNear || escaped) return SmokeOutcome.LostInterest;
            switch (choice)
            {
                // The strict less-than means roll 0.3 against a chance of 0.3 fails.
                case SmokeChoice.Talk: return roll < talkChance ? SmokeOutcome.Escort : SmokeOutcome.Shoved;
                case SmokeChoice.NoSmoke: return roll < noSmokeShoveChance ? SmokeOutcome.Shoved : SmokeOutcome.LostInterest;
                // Any other choice value ends in Shoved.
                default: return SmokeOutcome.Shoved;
            }
        }
    }
}
