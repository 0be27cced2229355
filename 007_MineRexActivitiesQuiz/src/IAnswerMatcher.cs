/*
 * Defines the check that decides whether an answer string is correct for a given quiz question.
 */
using FishNet.Serializing;

namespace MineRex.Activities.Quiz
{
    public interface IAnswerMatcher
    {
        bool IsCorrect(QuizQuestion question, string answer);
    }
}
