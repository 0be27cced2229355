using System;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Результат оценки ответа. Пакет для Presentation/Футтера: игровая логика
    /// сама по себе без имён и визуала.
    /// </summary>
    public readonly struct QuizAnswerResult
    {
        /// <summary>
        /// Score is the player's total after Delta is applied; IsFinal marks final-round results,
        /// which always carry type Normal.
        /// </summary>
        public QuizAnswerResult(int playerId, bool correct, int delta, int score, QuizQuestionType type, bool final)
        {
            PlayerId = playerId;
            Correct = correct;
            Delta = delta;
            Score = score;
            Type = type;
            IsFinal = final;
        }

        public int PlayerId { get; }

        /// <summary>
        /// For NoRisk a wrong answer still reports Correct false but Delta 0.
        /// </summary>
        public bool Correct { get; }

        /// <summary>Изменение очков этого игрока. Уже учитывает стоимость × 2 и вычитание.</summary>
        public int Delta { get; }

        public int Score { get; }

        public QuizQuestionType Type { get; }

        public bool IsFinal { get; }
    }
}
