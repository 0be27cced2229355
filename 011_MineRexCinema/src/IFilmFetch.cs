using System.Threading.Tasks;

namespace MineRex.Cinema
{
    /// <summary>
    /// Скачивание ролика по id: локальным yt-dlp (<see cref="YouTubeFetcher"/>) или через кино-сервис
    /// на выделенном сервере (<see cref="CinemaServerFetch"/>). Итог — FileName: имя файла в папке сеанса
    /// или ссылка, которую играют зрители.
    /// </summary>
    public interface IFilmFetch
    {
        FetchState State { get; }
        int PercentDone { get; }
        /// <summary>Причина неудачи; "no-tool" — нечем качать.</summary>
        string Error { get; }
        string FileName { get; }
        /// <summary>Фоновая работа; по ней сеанс ждёт, прежде чем стереть свою папку.</summary>
        Task Completion { get; }
        bool Start(string videoId, string folder);
        void Cancel();
    }
}
