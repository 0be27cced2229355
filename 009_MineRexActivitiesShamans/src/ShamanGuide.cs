/*
 * Hint text is built from a spirit's pack data. The rite is shown as steps joined by arrows. After
 * a case, an explanation lists each of the spirit's evidence items as found or missed, and adds
 * the rite and progress unless the case was solved. During a case, a "what next" line depends on
 * how many suspects remain. All text comes from Loc.T keys with arguments, and nothing is stored
 * between calls.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Подсказки: «что делать дальше» во время дела и «почему так вышло» после него —
    /// по обряду и набору улик из пака духа.
    /// </summary>
    public static class ShamanGuide
    {
        /// <summary>Человеческий текст обряда одного духа — шаги через стрелку.</summary>
        public static string DescribeRite(SpiritDefinition spirit)
        {
            var steps = new List<string>();
            // Steps keep the order they have in the pack's rite list.
            foreach (var step in spirit.Rite)
                steps.Add(DescribeStep(spirit, step));
            return string.Join(" → ", steps);
        }

        /// <summary>Один пункт обряда текстом.</summary>
        public static string DescribeStep(SpiritDefinition spirit, RiteStep step)
        {
            switch (step.Step)
            {
                // An offering step with no item of its own falls back to the spirit's default
                // offering.
                case "offering": return Loc.T("shaman.item." + (string.IsNullOrEmpty(step.Item) ? spirit.Offering : step.Item));
                case "sound": return Loc.T("shaman.rite.sound", Loc.T("shaman.tool." + step.Tool), step.Count);
                case "incense": return Loc.T("shaman.rite.incense");
                case "silence": return Loc.T("shaman.rite.silence", Mathf.RoundToInt(step.Seconds));
                // An unknown step kind is shown as its raw id.
                default: return step.Step;
            }
        }

        public static string Explain(byte outcome, SpiritDefinition spirit,
            ICollection<ShamanEvidence> found, int riteStep)
        {
            var text = new StringBuilder(Loc.T(ExplainKey(outcome)));
            if (spirit == null) return text.ToString();

            text.Append("\n\n").Append(Loc.T("shaman.explain.evidence", spirit.Name));
            foreach (var token in spirit.Evidence)
            {
                // A token that fails to parse always counts as missed, but it is still listed
                // under its own key.
                var seen = ShamanIds.TryParseEvidence(token, out var evidence) && found != null && found.Contains(evidence);
                text.Append("\n  • ").Append(Loc.T("shaman.evidence." + token)).Append(" — ")
                    .Append(Loc.T(seen ? "shaman.explain.found" : "shaman.explain.missed"));
            }

            // Outcome 1 (solved) skips the rite section, and every other outcome shows it.
            if (outcome != 1)
            {
                text.Append("\n\n").Append(Loc.T("shaman.explain.rite", DescribeRite(spirit)));
                // A riteStep of 0 adds no progress line; with 2 of 4 steps done, the line shows 2
                // and 4.
                if (riteStep > 0)
                    text.Append('\n').Append(Loc.T("shaman.explain.rite_progress", riteStep, spirit.Rite.Count));
            }
            return text.ToString();
        }

        static string ExplainKey(byte outcome)
        {
            // Outcome 1 maps to solved, 2 to rampage and 4 to left; any other byte, including 0
            // and 3, maps to timeout.
            switch (outcome)
            {
                case 1: return "shaman.explain.solved";
                case 2: return "shaman.explain.rampage";
                case 4: return "shaman.explain.left";
                default: return "shaman.explain.timeout";
            }
        }

        /// <summary>
        /// Подсказка по ходу дела: противоречие, поиск улик, пока подозреваемых несколько,
        /// затем следующий шаг обряда единственного подозреваемого.
        /// </summary>
        public static string Now(int foundCount, IReadOnlyList<SpiritDefinition> suspects, int riteStep)
        {
            // No remaining suspect means the evidence matched no spirit.
            if (suspects == null || suspects.Count == 0)
                return Loc.T("shaman.step.contradiction");
            // For example, with 3 evidence items found and 2 suspects, the hint shows 3 and 2.
            if (suspects.Count > 1)
                return foundCount == 0
                    ? Loc.T("shaman.step.start")
                    : Loc.T("shaman.step.more", foundCount, suspects.Count);
            var spirit = suspects[0];
            // riteStep is the zero-based index of the next step, so riteStep 1 in a 3-step rite
            // shows step 2 of 3. Once it reaches the step count, the "done" text is shown.
            return riteStep >= spirit.Rite.Count
                ? Loc.T("shaman.step.done")
                : Loc.T("shaman.step.rite", spirit.Name, riteStep + 1, spirit.Rite.Count, DescribeStep(spirit, spirit.Rite[riteStep]));
        }
    }
}
