/*
 * Lists the numbered phases a quiz can be in, and defines a board cell that pairs theme and
 * question indexes with a price and a played flag.
 */
namespace MineRex.Activities.Quiz
{
    public enum QuizPhase : int
    {
        None = 0,
        ChoosingQuestion = 1,
        CatTransfer = 2,
        Auction = 3,
        Reading = 4,
        Buzzing = 5,
        Answering = 6,
        ShowingAnswer = 7,
        FinalThemeRemoval = 8,
        FinalBetting = 9,
        FinalReading = 10,
        FinalAnswering = 11,
        FinalJudging = 12,
        Finished = 13,
    }

    /// <summary>
    /// Theme and Question are bytes, so an index here can only range from 0 to 255.
    /// </summary>
    public struct QuizBoardCell
    {
        public byte Theme;
        public byte Question;
        public int Price;
        public bool Played;
    }
}
