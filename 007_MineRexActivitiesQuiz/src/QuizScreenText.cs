using System.Collections.Generic;
using System.Text;
using MineRex.Core;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Фразы экрана викторины: текст табло и вопроса
    /// собирается на сервере, в состояние активности попадает строкой, клиент экрана
    /// её только выводит — данных вопроса у него нет (ответы прячутся до времени).
    /// </summary>
    public static class QuizScreenText
    {
        /// <summary>
        /// Rich-text dash drawn in place of a played cell's price.
        /// </summary>
        private const string PlayedMark = "<color=#55555588>—</color>";

        private static string WaitingText => Loc.T("quiz.screen.waiting");

        /// <summary>Текст экрана вне игровых фаз.</summary>
        public static string Idle => WaitingText;

        /// <summary>
        /// Табло «темы × вопросы»: шапка раунда, темы, сетка цен, сыгранные — прочерком.
        /// <paramref name="cells"/> — ячейки с индексом своей темы.
        /// </summary>
        public static string Board(string roundName, IReadOnlyList<string> themes, IReadOnlyList<QuizBoardCell> cells)
        {
            // Cells are scanned once per theme, so order within a theme follows the order of
            // cells, not price; a cell whose Theme index is outside the themes range is never
            // shown.
            var sb = new StringBuilder();
            sb.Append("<b>").Append(roundName).Append("</b>");
            for (var t = 0; t < themes.Count; t++)
            {
                sb.Append('\n').Append(themes[t]).Append(":  ");
                foreach (var cell in cells)
                {
                    if (cell.Theme != t)
                        continue;
                    // Played cells keep their slot so the grid columns stay aligned.
                    sb.Append(cell.Played ? PlayedMark : cell.Price.ToString()).Append("   ");
                }
            }
            return sb.ToString();
        }

        /// <summary>Вопрос (чтение/ответ/показ): заголовок фазы, формулировка и варианты ниже.</summary>
        public static string Question(string header, string text, IReadOnlyList<string> options, string status)
        {
            var sb = new StringBuilder();
            // Header and status are shrunk to 70% so the question text dominates; option numbering
            // starts at 1.
            sb.Append("<size=70%>").Append(header).Append("</size>\n").Append(text);
            if (options != null && options.Count > 0)
            {
                // Варианты вопроса с выбором — под текстом, в одну строку.
                sb.Append("\n<size=80%>");
                for (var i = 0; i < options.Count; i++)
                    sb.Append(i > 0 ? "   " : string.Empty).Append(i + 1).Append(") ").Append(options[i]);
                sb.Append("</size>");
            }
            // Empty or null status adds no trailing line.
            if (!string.IsNullOrEmpty(status))
                sb.Append("\n<size=70%>").Append(status).Append("</size>");
            return sb.ToString();
        }

        /// <summary>Заголовок вопроса по типу: обычный — «тема · цена», особые и финальный — по ключам локализации.</summary>
        public static string Header(string theme, QuizQuestion question, bool final)
        {
            // In the final the question type is ignored; only the theme is shown.
            if (final)
                return Loc.T("quiz.screen.final_header", theme);
            switch (question.Type)
            {
                case QuizQuestionType.Cat:
                    // The Cat header uses CatTheme and CatPrice instead of the board theme and
                    // price.
                    return Loc.T("quiz.screen.cat_header", question.CatTheme, question.CatPrice);
                case QuizQuestionType.Auction:
                    return Loc.T("quiz.screen.auction_header", theme, question.Price);
                case QuizQuestionType.NoRisk:
                    return Loc.T("quiz.screen.no_risk_header", theme, question.Price);
                default:
                    return $"{theme} · {question.Price}";
            }
        }

        /// <summary>Плашка участника: имя и счёт; без имени — пусто.</summary>
        public static string Plate(string name, int score)
        {
            // An empty seat renders as an empty plate, score included.
            return string.IsNullOrEmpty(name) ? string.Empty : $"{name}\n<b>{score}</b>";
        }
    }
}
