/*
 * Turns an end-of-round summary into result text: a title chosen by outcome, a reason line, a
 * stats line, an optional spirit line and, unless the outcome is 1, one advice tip. Outcome 1
 * selects the win title, 4 the leaving title, and any other value the loss title. Outcome 2
 * differs from other losses only in its reason key. All wording comes through Loc.T keys.
 */
using MineRex.Core;

namespace MineRex.Activities.Shamans
{
    public readonly struct HorrorSummary
    {
        public readonly byte Outcome;
        public readonly int Seals;
        public readonly int Hunts;
        public readonly int Downs;
        public readonly int LairMoves;
        public readonly int OffBeats;
        public readonly int Wasted;
        public readonly int Seconds;

        public HorrorSummary(byte outcome, int seals, int hunts, int downs, int lairMoves, int offBeats, int wasted, int seconds)
        {
            Outcome = outcome;
            Seals = seals;
            Hunts = hunts;
            Downs = downs;
            LairMoves = lairMoves;
            OffBeats = offBeats;
            Wasted = wasted;
            Seconds = seconds;
        }
    }

    public static class HorrorResultText
    {
        /// <summary>
        /// Tips are checked in priority order, so only the first match shows. Two or more off-beats
        /// outrank two or more wasted probes, which outrank any down, and the pace tip is the
        /// fallback.
        /// </summary>
        public static string TipKey(HorrorSummary summary)
        {
            if (summary.Outcome == 1)
            {
                return null;
            }

            if (summary.OffBeats >= 2)
            {
                return "shaman.horror.tip_rhythm";
            }

            if (summary.Wasted >= 2)
            {
                return "shaman.horror.tip_probe";
            }

            if (summary.Downs >= 1)
            {
                return "shaman.horror.tip_van";
            }

            return "shaman.horror.tip_pace";
        }

        public static string WhyKey(byte outcome)
        {
            return outcome switch
            {
                1 => "shaman.horror.why_solved",
                4 => "shaman.horror.why_left",
                2 => "shaman.horror.why_down",
                _ => "shaman.horror.why_time",
            };
        }

        /// <summary>
        /// Example: 3 seals, a win and 2 downs give 60+100-10=150. A loss with no seals and 1 down
        /// would be -5 and is floored to 0.
        /// </summary>
        public static float Score(HorrorSummary summary)
        {
            var score = summary.Seals * 20f + (summary.Outcome == 1 ? 100f : 0f) - summary.Downs * 5f;
            return score < 0f ? 0f : score;
        }

        /// <summary>
        /// Minutes are neither capped nor padded, while seconds are padded to two digits. So 125
        /// gives 2:05 and a negative input shows 0:00.
        /// </summary>
        public static string Time(int seconds)
        {
            seconds = seconds < 0 ? 0 : seconds;
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        public static string Build(HorrorSummary summary, string spiritName = null, string trait = null)
        {
            var title = Loc.T(summary.Outcome == 1
                ? "shaman.horror.win"
                : summary.Outcome == 4 ? "shaman.horror.left" : "shaman.horror.lost");
            // The reason text receives Seals as its argument. The stats arguments go in the order
            // seals, hunts, lair moves, downs, then the formatted time.
            var text = "<b>" + title + "</b>\n"
                + Loc.T(WhyKey(summary.Outcome), summary.Seals) + "\n\n"
                + Loc.T("shaman.horror.result_stats", summary.Seals, summary.Hunts, summary.LairMoves, summary.Downs, Time(summary.Seconds));
            if (!string.IsNullOrEmpty(spiritName))
            {
                // An empty or null trait is passed as an empty string. TrimEnd then drops any
                // trailing whitespace the template leaves after it.
                text = text + "\n" + Loc.T("shaman.horror.result_spirit", spiritName, string.IsNullOrEmpty(trait) ? string.Empty : trait).TrimEnd();
            }

            var tip = TipKey(summary);
            if (tip != null)
            {
                return text + "\n\n<i>" + Loc.T(tip) + "</i>";
            }

            return text;
        }
    }
}
