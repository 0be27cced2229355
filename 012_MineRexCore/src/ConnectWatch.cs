/*
 * A timer that reports expiry after a limit; -1 marks it stopped, and a stopped watch or a limit
 * of zero or less never expires.
 */
namespace MineRex.Core
{
    public sealed class ConnectWatch
    {
        float _startedAt = -1f;

        public bool IsRunning => _startedAt >= 0f;

        public void Start(float now) => _startedAt = now;

        public void Stop() => _startedAt = -1f;

        public bool HasExpired(float now, float limit)
        {
            if (!IsRunning || limit <= 0f)
                return false;
            return now - _startedAt >= limit;
        }
    }
}
