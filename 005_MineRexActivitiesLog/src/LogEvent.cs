namespace MineRex.Activities.Log
{
    /// <summary>
    /// Событие в жизни бревна: разворот или ускорение в момент Time.
    /// </summary>
    public readonly struct LogEvent
    {
        /// <summary>
        /// This is round time, on the same clock that AngleWithEvents uses.
        /// </summary>
        public readonly float Time;
        public readonly LogEventKind Kind;

        public LogEvent(float time, LogEventKind kind)
        {
            Time = time;
            Kind = kind;
        }
    }
}
