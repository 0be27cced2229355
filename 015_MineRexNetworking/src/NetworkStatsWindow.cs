/*
 * Averages frame rate and received traffic over a fixed time window. Callers feed byte counts
 * through AddReceived and call AddFrame each frame. When the accumulated time reaches the window,
 * AddFrame writes a NetworkStatsSample to Last, resets every counter and returns true.
 */
namespace MineRex.Networking
{
    /// <summary>Усреднённые за окно показатели: FPS и входящий трафик сервера и клиента, КБ/с.</summary>
    public readonly struct NetworkStatsSample
    {
        public NetworkStatsSample(float averageFps, float worstFps, float serverKilobytesPerSecond, float clientKilobytesPerSecond)
        {
            AverageFps = averageFps;
            WorstFps = worstFps;
            ServerKilobytesPerSecond = serverKilobytesPerSecond;
            ClientKilobytesPerSecond = clientKilobytesPerSecond;
        }

        public float AverageFps { get; }
        public float WorstFps { get; }
        public float ServerKilobytesPerSecond { get; }
        public float ClientKilobytesPerSecond { get; }
    }

    /// <summary>Окно усреднения статистики: копит кадры и байты, по истечении окна выдаёт замер.</summary>
    public sealed class NetworkStatsWindow
    {
        private readonly float _window;
        private float _elapsed;
        private int _frames;
        private float _worstFrame;
        private long _serverBytes;
        private long _clientBytes;

        public NetworkStatsWindow(float window)
        {
            _window = window;
        }

        /// <summary>
        /// Holds the default all-zero sample until the first window closes.
        /// </summary>
        public NetworkStatsSample Last { get; private set; }

        public void AddReceived(int serverBytes, int clientBytes)
        {
            _serverBytes += serverBytes;
            _clientBytes += clientBytes;
        }

        /// <summary>Учитывает кадр; true - окно закрыто и Last обновлён.</summary>
        public bool AddFrame(float deltaTime)
        {
            _elapsed += deltaTime;
            _frames++;
            if (deltaTime > _worstFrame)
            {
                _worstFrame = deltaTime;
            }

            // Averages divide by the actual elapsed time, which can exceed the window. For
            // example, frames of 0.25, 0.25 and 0.5 s with a 1 s window close at 1.0 s, giving a 3
            // fps average and a worst of 1 / 0.5 = 2 fps; 2048 server bytes over that window give
            // 2 KB/s.
            if (_elapsed < _window)
            {
                return false;
            }

            // The guard yields a worst fps of 0 when no frame in the window had a positive delta.
            float worstFps = _worstFrame > 0f ? 1f / _worstFrame : 0f;
            Last = new NetworkStatsSample(
                _frames / _elapsed,
                worstFps,
                _serverBytes / 1024f / _elapsed,
                _clientBytes / 1024f / _elapsed);

            _elapsed = 0f;
            _frames = 0;
            _worstFrame = 0f;
            _serverBytes = 0L;
            _clientBytes = 0L;
            return true;
        }
    }
}
