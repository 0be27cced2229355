using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Раунд викторины (docs/modules/45 §5): обычный раунд — сетка «темы×вопросы» (Board),
    /// финальный — только заявленные темы (Final, ставки и презентации).
    /// </summary>
    public sealed class QuizRound
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public QuizRoundType Type { get; set; }
        [JsonProperty("themes")] public List<QuizTheme> Themes { get; set; } = new List<QuizTheme>();

        /// <summary>
        /// Derived from Type and never serialized, so a round saved to JSON carries only "type".
        /// </summary>
        [JsonIgnore] public bool IsFinal => Type == QuizRoundType.Final;
    }
}
