using System.Collections.Generic;
using MineRex.Data;
using Newtonsoft.Json;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Пакет вопросов: раунды с темами и вопросами. Тип пака в манифесте —
    /// <c>quiz</c>, формат в корне:
    /// <c>{ "formatVersion": 1, ..., "rounds": [...] }</c> — без обёртки
    /// вроде <c>quiz.rounds</c>.
    /// </summary>
    public sealed class QuizPack
    {
        public const string PackType = "quiz";
        public const int SupportedFormatVersion = 1;

        /// <summary>
        /// Defaults to the supported version when the field is missing from the JSON.
        /// </summary>
        [JsonProperty("formatVersion")]
        public int FormatVersion { get; set; } = SupportedFormatVersion;

        [JsonProperty("rounds")]
        public List<QuizRound> Rounds { get; set; } = new List<QuizRound>();

        /// <summary>Манифест набора.</summary>
        [JsonIgnore]
        public PackManifest Manifest { get; set; }

        /// <summary>В какой папке пак: оттуда читаются картинки и звуки вопросов.</summary>
        [JsonIgnore]
        public string Folder { get; set; }

        /// <summary>Финальный раунд, если он есть.</summary>
        [JsonIgnore]
        public QuizRound Final
        {
            // The first final round wins if several are marked; null when none is.
            get
            {
                foreach (QuizRound round in Rounds)
                {
                    if (round.IsFinal)
                    {
                        return round;
                    }
                }

                return null;
            }
        }
    }
}
