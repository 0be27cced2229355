namespace MineRex.Activities.Quiz
{
    /// <summary>Запись о паке в библиотеке: откуда он и сколько в нём вопросов.</summary>
    public sealed class QuizPackInfo
    {
        /// <summary>
        /// Only summary data; the pack itself is loaded again from the folder when needed.
        /// </summary>
        public QuizPackInfo(string id, string title, string folder, QuizPackSource source, int questionCount)
        {
            Id = id;
            Title = title;
            Folder = folder;
            Source = source;
            QuestionCount = questionCount;
        }

        public string Id { get; }

        public string Title { get; }

        public string Folder { get; }

        public QuizPackSource Source { get; }

        public int QuestionCount { get; }
    }
}
