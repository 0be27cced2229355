using System;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Проверка письменного ответа на автомате: нормализация как у
    /// <see cref="SimpleAnswerMatcher"/>, и опечатки прощаются — до доли
    /// <see cref="QuizRules.FuzzyFraction"/> длины правильного ответа (но не меньше одной).
    /// Ответы короче <see cref="QuizRules.FuzzyMinLength"/> — только точное совпадение (уж ≠ ужик).
    /// </summary>
    public sealed class AnswerMatcher : IAnswerMatcher
    {
        private readonly QuizRules _rules;

        public AnswerMatcher(QuizRules rules)
        {
            _rules = rules ?? new QuizRules();
        }

        public bool IsCorrect(QuizQuestion question, string answer)
        {
            if (question == null || string.IsNullOrWhiteSpace(answer))
                return false;

            string given = SimpleAnswerMatcher.Normalize(answer);
            if (Matches(given, question.Answer, question.HasOptions))
                return true;
            if (question.Accept != null)
            {
                foreach (var alternative in question.Accept)
                    if (Matches(given, alternative, question.HasOptions))
                        return true;
            }
            return false;
        }

        private bool Matches(string given, string right, bool exact)
        {
            right = SimpleAnswerMatcher.Normalize(right);
            if (given == right)
                return true;
            // Вариант из списка выбирают, а не пишут: соседний вариант опечаткой не считается.
            if (exact || right.Length < _rules.FuzzyMinLength)
                return false;
            int allowed = Math.Max(1, (int)(right.Length * _rules.FuzzyFraction));
            return Distance(given, right) <= allowed;
        }

        /// <summary>Расстояние Левенштейна: вставки, удаления и замены по одной.</summary>
        private static int Distance(string a, string b)
        {
            var row = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                row[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                int diagonal = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int above = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }
            return row[b.Length];
        }
    }
}
