namespace MineRex.Cinema
{
    /// <summary>
    /// Ход фоновой подготовки фильма: скачивания или конвертации. Idle — ещё не запускали.
    /// </summary>
    public enum FetchState
    {
        Idle,
        Running,
        Done,
        Failed,
    }
}
