/*
 * Checks a loaded quiz pack and gathers every problem it finds as a readable message, rather than
 * stopping at the first one. Validate walks the rounds, ValidateRound walks each round's themes,
 * ValidateQuestion checks each question, and ValidateMedia checks each image or audio reference,
 * all adding to one shared error list. Each message starts with a path such as round → theme →
 * question number, which falls back to 1-based positions when names are blank. The optional
 * mediaExists callback gets a slash-normalized relative path, and when it is null file presence is
 * not checked.
 */
using System.Collections.Generic;

namespace MineRex.Activities.Quiz
{
    /// <summary>Проверка пака: до 6×6 в обычном раунде, в финале по 1 вопросу на тему,
    /// все файлы на месте.</summary>
    public static class QuizPackValidator
    {
        public const int MaxThemes = 6;

        /// <summary>Сетка 6×6.</summary>
        public const int MaxQuestionsPerTheme = 6;

        public const int MinFinalThemes = 1;

        /// <summary>
        /// An empty result means no problem was found. A null pack, or a pack without rounds,
        /// yields exactly one message and returns at once, since nothing below could be checked.
        /// </summary>
        public static List<string> Validate(QuizPack pack, System.Func<string, bool> mediaExists = null)
        {
            var errors = new List<string>();
            if (pack == null) { errors.Add("пак не загружен"); return errors; }
            if (pack.Rounds == null || pack.Rounds.Count == 0) { errors.Add("в паке нет раундов"); return errors; }

            int normal = 0;
            for (int r = 0; r < pack.Rounds.Count; r++)
            {
                var round = pack.Rounds[r];
                // round?.Name lets the label be built before the null check, so a null third round
                // is reported by its position, as round 3.
                string roundPath = string.IsNullOrWhiteSpace(round?.Name) ? $"Раунд {r + 1}" : round.Name;
                if (round == null) { errors.Add($"{roundPath}: пустой раунд"); continue; }

                if (round.IsFinal)
                {
                    // A final at any index except the last is an error. A final in the last place
                    // passes, and its themes are still checked like any other round's.
                    if (r != pack.Rounds.Count - 1) errors.Add($"{roundPath}: финал должен быть последним раундом");
                }
                else normal++;

                // Runs even when the final is misplaced, so one pass reports every problem.
                ValidateRound(round, roundPath, mediaExists, errors);
            }

            // A pack with only a final fails here: a single final round leaves normal at 0.
            if (normal == 0) errors.Add("нужен хотя бы один обычный раунд");
            return errors;
        }

        static void ValidateRound(QuizRound round, string roundPath,
            System.Func<string, bool> mediaExists, List<string> errors)
        {
            var themes = round.Themes ?? new List<QuizTheme>();
            int minThemes = round.IsFinal ? MinFinalThemes : MinFinalThemes;
            // A missing Themes list counts as zero themes and so falls below the minimum.
            if (themes.Count < minThemes || themes.Count > MaxThemes)
                errors.Add($"{roundPath}: тем должно быть от {minThemes} до {MaxThemes}, сейчас {themes.Count}");

            for (int t = 0; t < themes.Count; t++)
            {
                var theme = themes[t];
                string themePath = roundPath + " → " + (string.IsNullOrWhiteSpace(theme?.Name) ? $"тема {t + 1}" : theme.Name);
                if (theme == null) { errors.Add($"{themePath}: пустая тема"); continue; }

                if (string.IsNullOrWhiteSpace(theme.Name)) errors.Add($"{themePath}: нет названия темы");

                var questions = theme.Questions ?? new List<QuizQuestion>();
                // The conditional operator binds looser than ||, so the whole range test is the
                // non-final branch. A final theme needs exactly one question; a normal theme needs
                // 1 to 6, so a theme with 7 fails.
                if (round.IsFinal ? questions.Count != 1 : questions.Count < 1 || questions.Count > MaxQuestionsPerTheme)
                    errors.Add(round.IsFinal
                        ? $"{themePath}: в теме финала ровно 1 вопрос, сейчас {questions.Count}"
                        : $"{themePath}: вопросов должно быть от 1 до {MaxQuestionsPerTheme}, сейчас {questions.Count}");

                // Questions are still checked after a count error, so their own messages appear
                // alongside it.
                for (int q = 0; q < questions.Count; q++)
                    ValidateQuestion(questions[q], round.IsFinal, $"{themePath} → вопрос {q + 1}", mediaExists, errors);
            }
        }

        static void ValidateQuestion(QuizQuestion question, bool final, string path,
            System.Func<string, bool> mediaExists, List<string> errors)
        {
            if (question == null) { errors.Add($"{path}: пустой вопрос"); return; }

            // Blank text is allowed when an image or audio carries the question.
            if (string.IsNullOrWhiteSpace(question.Text) && string.IsNullOrWhiteSpace(question.Image)
                && string.IsNullOrWhiteSpace(question.Audio))
                errors.Add($"{path}: нет текста вопроса (или картинки/звука)");

            if (string.IsNullOrWhiteSpace(question.Answer)) errors.Add($"{path}: нет ответа");

            // Final questions get no price check but must be of Normal type. Every other round
            // requires a positive Price.
            if (final)
            {
                if (question.Type != QuizQuestionType.Normal)
                    errors.Add($"{path}: в финале особых вопросов не бывает");
            }
            else if (question.Price <= 0)
                errors.Add($"{path}: цена должна быть больше 0");

            if (question.Type == QuizQuestionType.Cat && question.CatPrice <= 0)
                errors.Add($"{path}: у кота в мешке нужна catPrice больше 0");

            // Checked only when options exist. The answer must equal one option as List.Contains
            // compares strings, so a difference in case or spacing fails. A blank answer was
            // already reported above and is skipped here.
            if (question.HasOptions && !string.IsNullOrWhiteSpace(question.Answer) && !question.Options.Contains(question.Answer))
                errors.Add($"{path}: ответ «{question.Answer}» не входит в варианты");

            ValidateMedia(question.Image, "картинка", path, mediaExists, errors);
            ValidateMedia(question.Audio, "звук", path, mediaExists, errors);
        }

        static void ValidateMedia(string file, string what, string path,
            System.Func<string, bool> mediaExists, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(file)) return;

            // Backslashes become slashes, so Windows-style paths are judged and looked up the same
            // way.
            string normalized = file.Replace('\\', '/');
            // Rejects a leading slash, any colon (drive letters, schemes) and any whole '..'
            // segment. For example, 'img\..\a.png' becomes 'img/../a.png', whose segments include
            // '..'. A name like 'a..b.png' passes, because only whole segments are compared.
            if (normalized.StartsWith("/") || normalized.Contains(":") || System.Array.IndexOf(normalized.Split('/'), "..") >= 0)
            {
                errors.Add($"{path}: {what} «{file}» вне папки пака");
                return;
            }

            // The callback receives the normalized path, not the file string as written.
            if (mediaExists != null && !mediaExists(normalized))
                errors.Add($"{path}: {what} «{file}» не найден(а) в паке");
        }
    }
}
