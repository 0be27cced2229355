using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Правила викторины (docs/modules/45 §5): таймауты фаз и способ оценки ответа.
    /// </summary>
    public sealed class QuizRules
    {
        /// <summary>
        /// Время чтения вопроса до «можно отвечать»: длина текста × скорость.
        /// </summary>
        public float ReadSecondsPerChar { get; set; } = 0.06f;
        /// <summary>Нижний предел чтения, с.</summary>
        public float ReadMin { get; set; } = 2.0f;
        /// <summary>Верхний предел чтения, с.</summary>
        public float ReadMax { get; set; } = 8.0f;

        /// <summary>Окно фазы Buzzing: время нажать кнопку, с.</summary>
        public float BuzzTime { get; set; } = 8.0f;
        /// <summary>Окно фазы Answering: время на ответ, с.</summary>
        public float AnswerTime { get; set; } = 15.0f;
        /// <summary>Блокировка кнопки за фальстарт, с (0 — выключена).</summary>
        public float FalseStartLockout { get; set; } = 1.0f;

        /// <summary>Показ правильного ответа / печать результата, с.</summary>
        public float ShowAnswerTime { get; set; } = 3.0f;
        /// <summary>Выбор следующего вопроса, с.</summary>
        public float ChooseTime { get; set; } = 30.0f;
        /// <summary>«Кот в мешке»: выбор, кому передать вопрос, с.</summary>
        public float CatTransferTime { get; set; } = 15.0f;

        /// <summary>«Аукцион»: ход, с.</summary>
        public float AuctionTurnTime { get; set; } = 15.0f;

        /// <summary>Финал: устранение темы, с.</summary>
        public float FinalRemoveTime { get; set; } = 15.0f;
        /// <summary>Финал: ставка, с.</summary>
        public float FinalBetTime { get; set; } = 40.0f;
        /// <summary>Финал: презентация ответа, с.</summary>
        public float FinalAnswerTime { get; set; } = 40.0f;
        /// <summary>Финал: просмотр ответов, с.</summary>
        public float FinalJudgeTime { get; set; } = 60.0f;

        /// <summary>Текстовый ответ зачтётся, если отличается до этой доли длины (опечатки).</summary>
        public float FuzzyFraction { get; set; } = 0.2f;
        /// <summary>Нижний порог длины слова для нечёткого сравнения.</summary>
        public int FuzzyMinLength { get; set; } = 4;

        /// <summary>Способ оценки ответа.</summary>
        public QuizMode Mode { get; set; }

        /// <summary>Время чтения вопроса по правилу «формула: символы × скорость в [min, max]».</summary>
        public float ReadTime(string text)
        {
            // A null text counts as zero characters and falls to ReadMin; e.g. 50 chars × 0.06 = 3
            // s stays as is, 200 chars = 12 s is capped at ReadMax 8 s.
            var value = (text?.Length ?? 0) * ReadSecondsPerChar;
            // If ReadMin exceeds ReadMax, the first test wins and the result is always ReadMin.
            return value < ReadMin ? ReadMin : value > ReadMax ? ReadMax : value;
        }
    }
}
