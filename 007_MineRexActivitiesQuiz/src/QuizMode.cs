/*
 * Lists the two quiz modes, Auto and Host, with fixed numeric values.
 */
namespace MineRex.Activities.Quiz
{
    public enum QuizMode
    {
        Auto = 0,
        Host = 1,
    }
}
