namespace MineRex.Cinema
{
    /// <summary>
    /// Докачка фильма зрителем у хоста: ждём сведения о файле, качаем куски, проверяем хеш.
    /// </summary>
    public enum FilmTransferState
    {
        Idle,
        WaitingInfo,
        Downloading,
        Verifying,
        Ready,
        Failed,
    }
}
