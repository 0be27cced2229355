using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Quiz
{
    /// <summary>Тема викторины — колонка или строка сетки (docs/modules/45 §5).</summary>
    public sealed class QuizTheme
    {
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Questions in a theme are compared by Price for confetti, so the highest price marks the
        /// top question.
        /// </summary>
        [JsonProperty("questions")] public List<QuizQuestion> Questions { get; set; } = new List<QuizQuestion>();
    }
}
