namespace MineRex.Core
{
    /// <summary>
    /// План повторного подключения после разрыва: несколько попыток с паузой между ними;
    /// после последней попытки и паузы — пора сдаться.
    /// </summary>
    public sealed class ReconnectPlan
    {
        public const int DefaultAttempts = 4;
        public const float DefaultDelaySeconds = 3f;

        private readonly float _delay;
        private float _nextAt;

        public ReconnectPlan(int maxAttempts = DefaultAttempts, float delaySeconds = DefaultDelaySeconds)
        {
            MaxAttempts = maxAttempts;
            _delay = delaySeconds;
        }

        public bool IsRunning { get; private set; }
        public int Attempt { get; private set; }
        public int MaxAttempts { get; }

        public void Start(float now)
        {
            IsRunning = true;
            Attempt = 0;
            // The first attempt comes one delay after Start, not at once.
            _nextAt = now + _delay;
        }

        public void Stop() => IsRunning = false;

        public bool TryNextAttempt(float now)
        {
            // Attempts are only counted here; the caller does the actual connecting.
            if (!IsRunning || Attempt >= MaxAttempts || now < _nextAt) return false;
            Attempt++;
            // A pause follows the last attempt too, so ShouldGiveUp waits out that final delay.
            _nextAt = now + _delay;
            return true;
        }

        /// <summary>Последняя попытка истекла, а хост так и не откликнулся — пора признать потерю соединения.</summary>
        public bool ShouldGiveUp(float now) => IsRunning && Attempt >= MaxAttempts && now >= _nextAt;
    }
}
