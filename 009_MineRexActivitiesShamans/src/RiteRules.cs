/*
 * Matches each rite action against the true spirit's rite and every other candidate's rite at
 * once. Perform advances or restarts each tracker and reports one of four results: progress on the
 * truth, completion of the truth, completion of another spirit's rite, or a miss. RiteStep entries
 * come from JSON. For a RiteAction to match, its Step must equal a step's name and its Detail must
 * equal the required item or tool.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Shamans
{
    public readonly struct RiteAction
    {
        public RiteAction(string step, string detail = null)
        {
            Step = step;
            // Detail is never null, so ToString and Advance compare against an empty string
            // instead.
            Detail = detail ?? string.Empty;
        }

        public string Step { get; }
        public string Detail { get; }

        public static RiteAction Offering(string item) { return new RiteAction("offering", item); }
        public static RiteAction Strike(string tool) { return new RiteAction("sound", tool); }
        public static RiteAction Incense() { return new RiteAction("incense", null); }
        public static RiteAction Silence() { return new RiteAction("silence", null); }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Detail) ? Step : Step + ":" + Detail;
        }
    }

    public sealed class RiteStep
    {
        [JsonProperty("step")]
        public string Step { get; set; }

        [JsonProperty("item")]
        public string Item { get; set; }

        [JsonProperty("tool")]
        public string Tool { get; set; }

        /// <summary>
        /// Count matters only for sound steps. It is the number of matching strikes needed before
        /// the step advances.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; } = 1;

        [JsonProperty("seconds")]
        public float Seconds { get; set; } = 5f;
    }

    public sealed class RiteTracker
    {
        private sealed class Progress
        {
            public SpiritDefinition Spirit;
            public int Step;
            public int Strikes;
        }

        private readonly Progress _truth;
        private readonly List<Progress> _progress = new List<Progress>();

        public RiteTracker(SpiritDefinition truth, IEnumerable<SpiritDefinition> others)
        {
            // The truth is always first in the list, so if it and another rite finish on the same
            // action, the truth wins.
            _truth = new Progress { Spirit = truth };
            _progress.Add(_truth);
            foreach (var other in others)
            {
                // Null candidates and any sharing the truth's Id are skipped, so the truth is
                // tracked once.
                if (other != null && other.Id != truth.Id)
                {
                    _progress.Add(new Progress { Spirit = other });
                }
            }
        }

        public int CompletedSteps { get { return _truth.Step; } }
        public int TotalSteps { get { return _truth.Spirit.Rite.Count; } }
        public int CurrentStrikes { get { return _truth.Strikes; } }

        public RiteResult Perform(RiteAction action)
        {
            var truthMatched = false;
            Progress finished = null;
            // Every tracker sees every action. A match advances it. A mismatch resets it and
            // retries the action as a possible first step, so a wrong move can still begin a fresh
            // attempt.
            foreach (var progress in _progress)
            {
                if (Advance(progress, action))
                {
                    if (ReferenceEquals(progress, _truth))
                    {
                        truthMatched = true;
                    }

                    // Only the first finished tracker is kept. Any finish then resets all
                    // trackers, so the next action starts every rite from the beginning.
                    if (progress.Step >= progress.Spirit.Rite.Count && finished == null)
                    {
                        finished = progress;
                    }

                    continue;
                }

                Reset(progress);
                if (Advance(progress, action) && ReferenceEquals(progress, _truth))
                {
                    truthMatched = true;
                }
            }

            if (finished != null)
            {
                ResetAll();
                return ReferenceEquals(finished, _truth) ? RiteResult.Completed : RiteResult.WrongRite;
            }

            // Correct means the action fit the truth's rite, either continuing it or restarting
            // it. Wrong means it fit neither.
            return truthMatched ? RiteResult.Correct : RiteResult.Wrong;
        }

        public void ResetAll()
        {
            foreach (var progress in _progress)
            {
                Reset(progress);
            }
        }

        private static void Reset(Progress progress)
        {
            progress.Step = 0;
            progress.Strikes = 0;
        }

        /// <summary>
        /// Returns false without changing state for a finished rite, a different step kind, or the
        /// wrong detail. An offering step with no item falls back to the spirit's Offering. A sound
        /// step returns true on each matching strike but advances only when Strikes reaches Count,
        /// so a count of 3 advances on the third strike and a count of 1 or less on the first. Any
        /// other kind, such as incense or silence, advances on the kind alone.
        /// </summary>
        private static bool Advance(Progress progress, RiteAction action)
        {
            var steps = progress.Spirit.Rite;
            if (progress.Step >= steps.Count)
            {
                return false;
            }

            var step = steps[progress.Step];
            if (step.Step != action.Step)
            {
                return false;
            }

            switch (step.Step)
            {
                case "offering":
                    var item = string.IsNullOrEmpty(step.Item) ? progress.Spirit.Offering : step.Item;
                    if (item != action.Detail)
                    {
                        return false;
                    }

                    progress.Step++;
                    return true;
                case "sound":
                    if (step.Tool != action.Detail)
                    {
                        return false;
                    }

                    progress.Strikes++;
                    if (progress.Strikes >= step.Count)
                    {
                        progress.Step++;
                        progress.Strikes = 0;
                    }

                    return true;
                default:
                    progress.Step++;
                    return true;
            }
        }
    }
}
