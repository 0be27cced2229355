/*
 * Holds one question of a quiz pack as read from JSON through Newtonsoft.Json, with each property
 * mapped to the camelCase key in its attribute. Accept and Options start as empty lists.
 * HasOptions also accepts a null Options, so callers can test it before reading the list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Quiz
{
    /// <summary>Вопрос из пака.</summary>
    public sealed class QuizQuestion
    {
        [JsonProperty("price")] public int Price { get; set; }
        [JsonProperty("type")] public QuizQuestionType Type { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("answer")] public string Answer { get; set; }
        [JsonProperty("accept")] public List<string> Accept { get; set; } = new List<string>();
        [JsonProperty("options")] public List<string> Options { get; set; } = new List<string>();
        [JsonProperty("image")] public string Image { get; set; }
        [JsonProperty("audio")] public string Audio { get; set; }
        [JsonProperty("comment")] public string Comment { get; set; }
        /// <summary>
        /// CatTheme and CatPrice belong to Cat questions; the validator requires CatPrice above
        /// zero for them.
        /// </summary>
        [JsonProperty("catTheme")] public string CatTheme { get; set; }
        [JsonProperty("catPrice")] public int CatPrice { get; set; }

        /// <summary>
        /// Not serialized. True only for a non-null, non-empty Options list.
        /// </summary>
        [JsonIgnore] public bool HasOptions => Options != null && Options.Count > 0;
    }
}
