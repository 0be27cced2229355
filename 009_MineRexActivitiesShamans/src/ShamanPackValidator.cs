/*
 * Checks a parsed shaman pack and appends a readable message for each problem instead of stopping
 * at the first. Validate checks every spirit, then every case, and flags duplicate non-blank ids
 * within each list. Spirits are checked for their evidence, tools, actions, horror scales and rite
 * steps. Cases are checked for ranges and for references to spirits, which are resolved through
 * the pack's FindSpirit. EvidenceKey lets a case detect candidate spirits whose evidence sets are
 * identical. The result is true only when this call added no errors, so messages already in the
 * list do not affect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Проверка пака хозяйки: духи, обряды и дела.
    /// </summary>
    public static class ShamanPackValidator
    {
        public const int EvidencePerSpirit = 3;
        public const int MinRiteSteps = 2;
        public const int MaxRiteSteps = 5;
        public const int MaxSoundCount = 9;

        public static bool Validate(ShamanPack pack, List<string> errors)
        {
            // Comparing counts rather than checking for an empty list keeps errors that were
            // already present, such as parser errors, from failing validation.
            int before = errors.Count;

            if (pack.Spirits.Count == 0)
                errors.Add("нет ни одного духа (spirits.json)");
            if (pack.Cases.Count == 0)
                errors.Add("нет ни одного дела (cases.json)");

            var spiritIds = new HashSet<string>();
            foreach (SpiritDefinition spirit in pack.Spirits)
            {
                ValidateSpirit(spirit, errors);
                // Blank ids are skipped here because ValidateSpirit already reports them; only
                // repeats of a real id are flagged.
                if (!string.IsNullOrWhiteSpace(spirit.Id) && !spiritIds.Add(spirit.Id))
                    errors.Add("дух «" + spirit.Id + "» описан дважды");
            }

            var caseIds = new HashSet<string>();
            foreach (ShamanCase shamanCase in pack.Cases)
            {
                ValidateCase(pack, shamanCase, errors);
                if (!string.IsNullOrWhiteSpace(shamanCase.Id) && !caseIds.Add(shamanCase.Id))
                    errors.Add("дело «" + shamanCase.Id + "» описано дважды");
            }

            return errors.Count == before;
        }

        /// <summary>Сводка откликов духа в порядке, не зависящем от культуры. Для сравнения «чем этот дух отличается от того».</summary>
        public static string EvidenceKey(SpiritDefinition spirit)
            => string.Join(",", (spirit.Evidence ?? new List<string>()).OrderBy(e => e, StringComparer.Ordinal));

        private static void ValidateSpirit(SpiritDefinition spirit, List<string> errors)
        {
            // Used as the prefix of every message for this spirit, with "?" standing in when the
            // id is null.
            string where = "дух «" + (spirit.Id ?? "?") + "»";

            if (string.IsNullOrWhiteSpace(spirit.Id))
                errors.Add("у духа нет id");
            if (string.IsNullOrWhiteSpace(spirit.Name))
                errors.Add(where + ": нет name");

            List<string> evidence = spirit.Evidence ?? new List<string>();
            // Needs exactly three entries, all distinct: [x, x, y] has a count of 3 but only 2
            // distinct values and fails. Unknown names are reported separately below.
            if (evidence.Count != EvidencePerSpirit || evidence.Distinct().Count() != evidence.Count)
                errors.Add($"{where}: нужно ровно {EvidencePerSpirit} разные улики, а указано: {string.Join(", ", evidence)}");

            foreach (string e in evidence)
                if (!ShamanIds.TryParseEvidence(e, out _))
                    errors.Add($"{where}: неизвестная улика «{e}» — бывает: {string.Join(", ", ShamanIds.AllEvidence)}");

            // Dislikes is optional; only a non-empty value must name a known tool.
            if (!string.IsNullOrEmpty(spirit.Dislikes) && !ShamanIds.IsTool(spirit.Dislikes))
                errors.Add($"{where}: неизвестный прибор в dislikes «{spirit.Dislikes}» — бывает: {string.Join(", ", ShamanIds.AllTools)}");

            // Favorite and forbidden actions are checked together against the same list of known
            // actions.
            foreach (string a in (spirit.FavoriteActions ?? new List<string>()).Concat(spirit.NeverActions ?? new List<string>()))
                if (!ShamanIds.TryParseAction(a, out _))
                    errors.Add($"{where}: неизвестная шалость «{a}» — бывает: {string.Join(", ", ShamanIds.AllActions)}");

            // Spirits with the "mess" evidence need a MessCategory.
            if (evidence.Contains("mess") && string.IsNullOrWhiteSpace(spirit.MessCategory))
                errors.Add(where + ": улика «mess» — укажите messCategory (какие вещи дух перекладывает)");

            ValidateHorror(spirit, where, errors);

            var rite = spirit.Rite ?? new List<RiteStep>();
            // A null rite counts as zero steps and fails the 2 to 5 range.
            if (rite.Count < MinRiteSteps || rite.Count > MaxRiteSteps)
                errors.Add($"{where}: в обряде {rite.Count} шаг(ов), нужно от {MinRiteSteps} до {MaxRiteSteps}");

            // Step numbers in messages are 1-based.
            for (int i = 0; i < rite.Count; i++)
                ValidateStep(spirit, rite[i], $"{where}, шаг {i + 1}", errors);
        }

        private static void ValidateHorror(SpiritDefinition spirit, string where, List<string> errors)
        {
            HorrorTraits horror = spirit.Horror;
            // A spirit without a horror block is valid and skips these checks.
            if (horror == null)
                return;

            CheckScale(horror.NoiseScale, "noiseScale", 0.5f, 2f, where, errors);
            CheckScale(horror.PressureScale, "pressureScale", 0.5f, 2f, where, errors);
            CheckScale(horror.HuntScale, "huntScale", 0.5f, 2f, where, errors);
            CheckScale(horror.ChaseSpeedScale, "chaseSpeedScale", 0.9f, 1.25f, where, errors);
        }

        private static void CheckScale(float value, string name, float min, float max, string where, List<string> errors)
        {
            // NaN fails every comparison, so it is tested explicitly; the bounds are inclusive, so
            // 2.0 passes and 2.01 fails for a 0.5 to 2 scale.
            if (float.IsNaN(value) || value < min || value > max)
                errors.Add($"{where}: horror.{name} = {value}, допустимо от {min} до {max}");
        }

        private static void ValidateStep(SpiritDefinition spirit, RiteStep step, string where, List<string> errors)
        {
            // A null step or an unknown step type is reported once, and the per-type checks are
            // skipped; for a null step the name in the message is empty.
            if (step == null || !ShamanIds.IsStep(step.Step))
            {
                errors.Add(where + ": неизвестный шаг «" + step?.Step + "» — бывает: " + string.Join(", ", ShamanIds.AllSteps));
                return;
            }

            switch (step.Step)
            {
                case "offering":
                    // The offered item may come from the step itself or fall back to the spirit's
                    // own offering.
                    if (string.IsNullOrWhiteSpace(step.Item) && string.IsNullOrWhiteSpace(spirit.Offering))
                        errors.Add(where + ": подношение — укажите item (или offering у духа)");
                    break;
                case "sound":
                    if (Array.IndexOf(ShamanIds.SoundTools, step.Tool) < 0)
                        errors.Add(where + ": звук — tool «" + step.Tool + "», бывает: " + string.Join(", ", ShamanIds.SoundTools));
                    // Sound steps must use a tool from SoundTools and a count from 1 to 9,
                    // inclusive.
                    if (step.Count < 1 || step.Count > MaxSoundCount)
                        errors.Add($"{where}: звук — count от 1 до {MaxSoundCount}");
                    break;
                case "silence":
                    // Silence lasts from 1 to 30 seconds, inclusive.
                    if (step.Seconds < 1f || step.Seconds > 30f)
                        errors.Add(where + ": тишина — seconds от 1 до 30");
                    break;
            }
        }

        private static void ValidateCase(ShamanPack pack, ShamanCase shamanCase, List<string> errors)
        {
            // This message builds its own prefix, with the same wording as the one used below.
            if (shamanCase.Dread < 1 || shamanCase.Dread > 3)
                errors.Add($"дело «{shamanCase.Id ?? "?"}»: dread = {shamanCase.Dread}, допустимо от 1 до 3");

            string where = "дело «" + (shamanCase.Id ?? "?") + "»";

            if (string.IsNullOrWhiteSpace(shamanCase.Id))
                errors.Add("у дела нет id");
            if (string.IsNullOrWhiteSpace(shamanCase.Title) || string.IsNullOrWhiteSpace(shamanCase.Intro))
                errors.Add(where + ": нужны title и intro (что рассказывает хозяйка)");

            List<string> spirits = shamanCase.Spirits ?? new List<string>();
            if (spirits.Count == 0)
                errors.Add(where + ": не указаны возможные духи (spirits)");

            // Если у двух возможных духов одинаковые улики, различить их
            // невозможно — такое дело нельзя разгадать.
            var keysSeen = new Dictionary<string, string>();
            // Each entry of the case's spirits list is looked up as a spirit id in the pack;
            // unknown ids are reported and not compared.
            foreach (string location in spirits)
            {
                SpiritDefinition spirit = pack.FindSpirit(location);
                if (spirit == null)
                {
                    errors.Add(where + ": нет духа «" + location + "» в spirits.json");
                    continue;
                }

                // The first spirit with a given evidence key is remembered, and each later spirit
                // with the same key is reported against it: if q and r both match p, two errors
                // name p.
                string key = EvidenceKey(spirit);
                if (keysSeen.TryGetValue(key, out string other))
                    errors.Add(where + ": у духов «" + other + "» и «" + location + "» одинаковые улики (" + key + ") — дело нельзя разгадать");
                else
                    keysSeen[key] = location;
            }

            // All three ranges are inclusive, so an anger rate, time limit or mess count of zero
            // is allowed.
            if (shamanCase.AngerPerMinute < 0f || shamanCase.AngerPerMinute > 50f)
                errors.Add(where + ": angerPerMinute от 0 до 50");
            if (shamanCase.TimeLimitMinutes < 0f || shamanCase.TimeLimitMinutes > 60f)
                errors.Add(where + ": timeLimitMinutes от 0 до 60");
            if (shamanCase.MessCount < 0 || shamanCase.MessCount > 30)
                errors.Add(where + ": messCount от 0 до 30");
        }
    }
}
