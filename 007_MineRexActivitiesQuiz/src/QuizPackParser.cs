using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// <c>questions.json</c> (формат v1, <c>docs/modding/quiz-packs.md</c>) → пак.
    /// Новее формата — не пробуем: половину вопросов потеряем молча.
    /// </summary>
    public static class QuizPackParser
    {
        /// <summary>
        /// Enums are read by name only; numbers are rejected so that reordering an enum can't
        /// silently change meaning.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters =
            {
                new StringEnumConverter { AllowIntegerValues = false },
            },
            // Мод может в будущем добавить свои поля — старый пакетик их переживёт.
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        /// <returns>Пакетик, или <c>null</c> — <paramref name="errors"/> дополняется.</returns>
        public static QuizPack Parse(string json, string fileName, List<string> errors)
        {
            QuizPack pack;
            try
            {
                pack = JsonConvert.DeserializeObject<QuizPack>(json, Settings);
            }
            catch (JsonException ex)
            {
                errors.Add(fileName + ": ошибка разбора — " + ex.Message);
                return null;
            }

            // JSON "null" or an empty string gives null without an exception.
            if (pack == null)
            {
                errors.Add(fileName + ": пустой файл");
                return null;
            }

            // Older or missing versions are accepted; only newer ones are refused.
            if (pack.FormatVersion > QuizPack.SupportedFormatVersion)
            {
                errors.Add($"{fileName}: формат вопросов версии {pack.FormatVersion} "
                           + $"новее, чем понимает игра ({QuizPack.SupportedFormatVersion})");
                return null;
            }

            return pack;
        }
    }
}
