namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Проверка письменного ответа (docs/modules/45 §5): нормализация регистра,
    /// пробелов по краям и «ё», сравнение с ответом и принятыми вариантами.
    /// </summary>
    public sealed class SimpleAnswerMatcher : IAnswerMatcher
    {
        public bool IsCorrect(QuizQuestion question, string answer)
        {
            // Blank input is always wrong, even if the stored answer is blank.
            if (question == null || string.IsNullOrWhiteSpace(answer))
                return false;

            string given = Normalize(answer);
            // Matching is exact after normalization; FuzzyFraction and FuzzyMinLength are not used
            // here.
            if (given == Normalize(question.Answer))
                return true;
            // A null Accept list just means only the main answer counts.
            if (question.Accept != null)
            {
                foreach (var alternative in question.Accept)
                    if (given == Normalize(alternative))
                        return true;
            }
            return false;
        }

        internal static string Normalize(string text)
        {
            // Only edge spaces are trimmed; inner spacing and punctuation must match.
            return (text ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');
        }
    }
}
