using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// yt-dlp для хоста: ищется заранее, при старте сервера, а не по первой ссылке. Своего скачивания
    /// здесь нет — инструмент лежит рядом с игрой, в папке подмены или в PATH.
    /// </summary>
    public static class YtDlpInstaller
    {
        public static void Prepare()
        {
            string tool = YouTubeFetcher.FindTool(YouTubeFetcher.ToolName, FilmConverter.ToolOverride);
            if (tool != null) Debug.Log("[Cinema] yt-dlp: " + tool);
            else Debug.Log("[Cinema] yt-dlp не найден — ссылки YouTube скачать нечем.");
        }
    }
}
