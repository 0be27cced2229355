/*
 * Moves a film file from the host to clients in fixed 64 KB chunks over FishNet RPCs. A client
 * calls Request, asks the host for size and hash, then either reuses a matching local file or
 * finished cache entry, or opens a cache file, resumes from the last whole chunk recorded and
 * keeps up to Window chunk requests in flight, writing chunks strictly in order. The host answers
 * info requests once a background hash task finishes, queues chunk requests per client, and drains
 * that queue in Update under a bytes-per-second budget. After the last chunk the client hashes the
 * file on a worker task and compares it with the host's hash, while progress percentages flow back
 * to the host for LoadingViewers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Cinema
{
    public sealed class FilmTransfer : NetworkBehaviour
    {
        /// <summary>
        /// Chunk index times ChunkSize is the file offset on both sides; a 150,000-byte file gives
        /// 3 chunks, the last one 18,928 bytes.
        /// </summary>
        public const int ChunkSize = 64 * 1024;
        const float InfoTimeout = 15f;
        const float ChunkTimeout = 10f;
        const int MaxRetries = 3;
        /// <summary>
        /// Percent reported for a failed transfer; being above 100, LoadingViewers does not count
        /// such a viewer as loading.
        /// </summary>
        const int FailedMark = 255;

        [SerializeField] private CinemaConfig _config;

        /// <summary>
        /// Host byte allowance, refilled every tick; it can go negative after a chunk is sent,
        /// which pauses sending until later ticks repay it.
        /// </summary>
        private float _budget;
        private NetworkObject _networkObject;
        private string _reportedName;
        /// <summary>
        /// Last percent sent through ServerReportRpc for _reportedName; -1 means nothing has been
        /// sent yet.
        /// </summary>
        private int _reported = -1;

        private FileStream _part;
        private long _size;
        private string _hash;
        private int _chunks;
        /// <summary>
        /// Index of the next chunk to write, which is also the count of chunks already on disk.
        /// </summary>
        private int _nextWrite;
        /// <summary>
        /// Next index to ask for; RequestMore keeps it at most Window ahead of _nextWrite.
        /// </summary>
        private int _nextRequest;
        private int _retries;
        private float _lastActivity;
        /// <summary>
        /// Client hash task started by BeginVerify and polled in ClientTick.
        /// </summary>
        private Task<string> _verifying;

        /// <summary>
        /// Host-side size, write time and hash task per name; FactsFor rebuilds an entry when size
        /// or write time changes.
        /// </summary>
        private readonly Dictionary<string, FileFacts> _facts = new Dictionary<string, FileFacts>();
        private readonly Queue<ChunkRequest> _queue = new Queue<ChunkRequest>();
        /// <summary>
        /// Pending requests per client id, capped at twice Window by ServerChunkRpc.
        /// </summary>
        private readonly Dictionary<int, int> _queuedPerClient = new Dictionary<int, int>();
        /// <summary>
        /// Info requests whose reply waits for the hash task; ServerTick answers them.
        /// </summary>
        private readonly List<KeyValuePair<NetworkConnection, string>> _infoWaiting =
            new List<KeyValuePair<NetworkConnection, string>>();
        /// <summary>
        /// Last reported name and percent per client id.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<string, byte>> _loading =
            new Dictionary<int, KeyValuePair<string, byte>>();

        public long ServedBytes { get; private set; }

        public FilmTransferState State { get; private set; }
        public string Name { get; private set; }
        public long TotalBytes => _size;
        public long ReceivedBytes { get; private set; }

        /// <summary>
        /// For example 32 MB received of 128 MB gives 0.25; before the host replies _size is 0 and
        /// this is 0.
        /// </summary>
        public float Progress => _size <= 0 ? 0f : Mathf.Clamp01((float)ReceivedBytes / _size);
        public string Error { get; private set; }

        public string ReadyPath { get; private set; }

        /// <summary>
        /// The part file is opened with FileShare.Read, so this path can be read while the download
        /// still grows it.
        /// </summary>
        public string PartialPath =>
            State == FilmTransferState.Downloading || State == FilmTransferState.Verifying
                ? FilmCache.PathFor(Name)
                : null;

        /// <summary>
        /// Falls back to 16 chunks in flight when no config is set.
        /// </summary>
        private int Window => _config != null ? _config.TransferWindow : 16;

        /// <summary>
        /// Skips only the local-file shortcut in TargetInfoRpc; a complete cache entry is still
        /// reused.
        /// </summary>
        internal bool ForceDownload { get; set; }

        public void Configure(CinemaConfig config) => _config = config;

        public void Request(string name)
        {
            if (!IsClientInitialized || string.IsNullOrEmpty(name))
                return;
            // Also returns when the same name is already Ready, so a repeat request keeps the
            // finished result.
            if (name == Name && State != FilmTransferState.Failed && State != FilmTransferState.Idle)
                return;                               // уже идём за ним

            // Abort before Reset closes the previous stream and drops its pending hash task, so a
            // late result for the old film cannot finish the new one.
            Abort();
            Reset(name);

            if (!CinemaPlaylist.IsPlayableFile(name))
            {
                Fail("имя не годится для раздачи");
                return;
            }
            State = FilmTransferState.WaitingInfo;
            _lastActivity = Time.unscaledTime;
            // The reply arrives in TargetInfoRpc; ClientTick fails the request if none comes
            // within InfoTimeout.
            ServerInfoRpc(name);
        }

        /// <summary>
        /// Does not touch _part or _verifying; callers run Abort first.
        /// </summary>
        private void Reset(string name)
        {
            Name = name;
            State = FilmTransferState.Idle;
            Error = null;
            ReadyPath = null;
            ReceivedBytes = 0;
            _size = 0; _hash = null; _chunks = 0;
            _nextWrite = 0; _nextRequest = 0; _retries = 0;
        }

        private void Fail(string reason)
        {
            CloseStream();
            State = FilmTransferState.Failed;
            Error = reason;
            Debug.LogWarning($"[Cinema] передача «{Name}»: {reason}");
        }

        private void Abort()
        {
            CloseStream();
            _verifying = null;
        }

        private void CloseStream()
        {
            if (_part != null)
            {
                _part.Dispose();
                _part = null;
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            DropDownload();
        }

        /// <summary>
        /// Only in-progress states fall back to Idle, so a Failed or Ready result keeps its Error
        /// or ReadyPath; nothing on disk is deleted, so a later Request can resume.
        /// </summary>
        private void DropDownload()
        {
            Abort();
            if (State == FilmTransferState.Downloading || State == FilmTransferState.WaitingInfo
                || State == FilmTransferState.Verifying)
                State = FilmTransferState.Idle;
        }

        // Проверка: сколько байт улетает за секунду. null — как в игре.
        internal float? RateForTests { get; set; }

        // Проверка: порвать загрузку так, как рвёт хост или сеть.
        internal void DropForTests() => DropDownload();

        // ------------------------------------------------------------------ КЛИЕНТ

        [TargetRpc]
        private void TargetInfoRpc(NetworkConnection _, string name, long size, string hash)
        {
            // Drops replies for another name or ones arriving after a timeout or a newer request
            // changed the state.
            if (name != Name || State != FilmTransferState.WaitingInfo)
                return;
            if (size <= 0 || string.IsNullOrEmpty(hash))
            {
                Fail("у хоста нет такого файла");
                return;
            }
            _size = size;
            _hash = hash;
            // Ceiling division: 150,000 bytes gives (150,000 + 65,535) / 65,536 = 3 chunks.
            _chunks = (int)((size + ChunkSize - 1) / ChunkSize);
            Debug.Log($"[Cinema] передача «{Name}»: хост ответил, {size / (1024 * 1024)} МБ, куски по {ChunkSize / 1024} КБ.");

            string local = CinemaPlaylist.Resolve(name);
            // A local file is trusted by size alone; links are excluded and its hash is not
            // checked.
            if (!ForceDownload && local != null && !CinemaPlaylist.IsLink(local)
                && new FileInfo(local).Length == size)
            {
                Finish(local);
                return;
            }
            if (FilmCache.IsComplete(name, size, hash))
            {
                Finish(FilmCache.PathFor(name));
                return;
            }
            BeginDownload();
        }

        private void BeginDownload()
        {
            // Место перед скачкой: недокачку не режем.
            try
            {
                // keepName keeps the partial file being resumed from being trimmed away.
                if (_config != null)
                    FilmCache.Trim(_config.CacheLimitBytes, keepName: Name);
                Directory.CreateDirectory(FilmCache.Root);
                string path = FilmCache.PathFor(Name);

                long resume = 0;
                // Resume is rounded down to a whole chunk: 200,000 recorded bytes give 196,608, so
                // writing restarts at chunk 3.
                if (File.Exists(path) && FilmCache.InfoMatches(Name, _size, _hash))
                    resume = Math.Min(FilmCache.ReceivedBytes(Name), _size) / ChunkSize * ChunkSize;
                else
                    FilmCache.Delete(Name);

                // The entry is marked incomplete before any byte is written.
                FilmCache.WriteInfo(Name, _size, _hash, complete: false, received: 0);

                _part = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write,
                                       FileShare.Read, ChunkSize);
                // Preallocating to the final size means the file length says nothing about how
                // much arrived; resume depends on the received count written at flush points.
                _part.SetLength(_size);
                _part.Position = resume;

                _nextWrite = (int)(resume / ChunkSize);
                _nextRequest = _nextWrite;
                ReceivedBytes = resume;
            }
            catch (Exception e)
            {
                Fail("не открыть файл кэша: " + e.Message);
                return;
            }

            // A resume point already covering every chunk goes straight to hashing.
            if (_nextWrite >= _chunks)
            {
                BeginVerify();
                return;
            }
            State = FilmTransferState.Downloading;
            _lastActivity = Time.unscaledTime;
            RequestMore();
        }

        private void RequestMore()
        {
            // With _nextWrite 10 and Window 16 this requests up to chunk 25.
            while (_nextRequest < _chunks && _nextRequest - _nextWrite < Window)
                ServerChunkRpc(Name, _nextRequest++);
        }

        [TargetRpc]
        private void TargetChunkRpc(NetworkConnection _, string name, int index, byte[] data)
        {
            // Only the chunk equal to _nextWrite is accepted; duplicates and out-of-order chunks
            // are dropped and recovered by the timeout retry.
            if (State != FilmTransferState.Downloading || name != Name || index != _nextWrite)
                return;

            // Every chunk is full size except the last, which holds the remainder.
            int expected = (int)Math.Min(ChunkSize, _size - (long)index * ChunkSize);
            if (data == null || data.Length != expected)
            {
                Debug.LogWarning(
                    $"[Cinema] передача «{Name}»: кусок {index} пришёл неверным " +
                    $"({(data != null ? data.Length : -1)} из {expected} байт), попробую ещё раз.");
                // Backdating the activity time makes the ChunkTimeout branch fire about a second
                // later, which counts a retry and re-requests from _nextWrite.
                _lastActivity = Time.unscaledTime - (ChunkTimeout - 1f);   // повтор через секунду
                return;
            }

            try
            {
                _part.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Fail("не записать кусок: " + e.Message);
                return;
            }

            ReceivedBytes += data.Length;
            _nextWrite++;
            // Every 16 chunks (1 MB) the data is flushed and the received count recorded, bounding
            // what a break forces to download again.
            if (_nextWrite % 16 == 0)
            {
                _part.Flush();
                FilmCache.WriteInfo(Name, _size, _hash, complete: false, received: ReceivedBytes);
            }
            // Any accepted chunk clears the counter, so MaxRetries limits consecutive stalls only.
            _retries = 0;
            _lastActivity = Time.unscaledTime;

            if (_nextWrite >= _chunks)
            {
                BeginVerify();
                return;
            }
            RequestMore();
        }

        private void BeginVerify()
        {
            // The stream is flushed and closed before hashing so the worker thread reads the
            // complete file.
            _part.Flush();
            CloseStream();
            State = FilmTransferState.Verifying;
            string path = FilmCache.PathFor(Name);
            _verifying = Task.Run(() => FilmCache.Sha256(path));
        }

        private void Finish(string path)
        {
            ReceivedBytes = _size;
            ReadyPath = path;
            State = FilmTransferState.Ready;
        }

        private void FinishVerify()
        {
            var task = _verifying;
            _verifying = null;
            string hash = null;
            // A faulted task leaves hash null, which then fails the comparison below.
            try { hash = task.Result; }
            catch (Exception e) { Debug.LogWarning($"[Cinema] хеш «{Name}»: {e.Message}"); }

            if (!string.Equals(hash, _hash, StringComparison.OrdinalIgnoreCase))
            {
                // The cache entry is deleted so the next Request starts from zero rather than
                // resuming corrupt data.
                FilmCache.Delete(Name);
                Fail("хеш не совпал — файл повреждён, скачай заново");
                return;
            }
            try
            {
                // Marking the entry complete lets FilmCache.IsComplete skip the download next
                // time.
                FilmCache.WriteInfo(Name, _size, _hash, complete: true, received: 0);
                Finish(FilmCache.PathFor(Name));
            }
            catch (Exception e)
            {
                Fail("не завершить файл: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ ХОСТ

        private static string ServedPath(string name)
        {
            if (!CinemaPlaylist.IsPlayableFile(name))
                return null;
            // Как и Resolve: папка фильмов, затем скачанное за сеанс.
            return CinemaPlaylist.Resolve(name);
        }

        /// <summary>
        /// The hash runs on a worker task; callers must check Hash.IsCompleted before reading
        /// Result.
        /// </summary>
        private FileFacts FactsFor(string name, string path)
        {
            var info = new FileInfo(path);
            if (!_facts.TryGetValue(name, out var facts) || facts.Size != info.Length
                || facts.Ticks != info.LastWriteTimeUtc.Ticks)
            {
                facts = new FileFacts
                {
                    Size = info.Length,
                    Ticks = info.LastWriteTimeUtc.Ticks,
                    Hash = Task.Run(() => FilmCache.Sha256(path)),
                };
                _facts[name] = facts;
            }
            return facts;
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerInfoRpc(string name, NetworkConnection caller = null)
        {
            // Only remote calls carry a caller; without one there is nobody to answer.
            if (caller == null)
                return;
            string path = ServedPath(name);
            if (path == null)
            {
                // An unservable name is answered at once with size -1, which the client turns into
                // a failure.
                TargetInfoRpc(caller, name, -1, string.Empty);
                return;
            }
            FactsFor(name, path);
            // The reply is deferred to ServerTick, which sends it once the hash is done.
            _infoWaiting.Add(new KeyValuePair<NetworkConnection, string>(caller, name));
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerChunkRpc(string name, int index, NetworkConnection caller = null)
        {
            if (caller == null || index < 0)
                return;
            // Chunks are served only for names that already have facts, which an earlier info
            // request creates, and only for indexes inside the file.
            if (ServedPath(name) == null || !_facts.TryGetValue(name, out var facts)
                || (long)index * ChunkSize >= facts.Size)
                return;

            _queuedPerClient.TryGetValue(caller.ClientId, out int queued);
            // Extra requests are dropped silently; the client's timeout retry asks for them again.
            if (queued >= Window * 2)
                return;
            _queuedPerClient[caller.ClientId] = queued + 1;
            _queue.Enqueue(new ChunkRequest(caller, name, index));
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerReportRpc(string name, byte percent, NetworkConnection caller = null)
        {
            if (caller != null && CinemaPlaylist.IsPlayableFile(name))
                _loading[caller.ClientId] = new KeyValuePair<string, byte>(name, percent);
        }
        public int LoadingViewers(string name)
        {
            // Counts connected clients whose last report for this name is below 100; Ready (100)
            // and failed (255) are both skipped.
            int n = 0;
            foreach (var kv in _loading)
            {
                if (kv.Value.Key != name)
                    continue;
                if (kv.Value.Value >= 100)               // уже всё загрузил
                    continue;
                if (ServerManager == null || !ServerManager.Clients.ContainsKey(kv.Key))
                    continue;
                n++;
            }
            return n;
        }

        private void ReportProgress()
        {
            if (State == FilmTransferState.Idle || string.IsNullOrEmpty(Name))
                return;
            // Downloading is capped at 99 so only Ready reports 100.
            int percent = State == FilmTransferState.Ready      ? 100
                        : State == FilmTransferState.Failed     ? FailedMark
                        : Mathf.Min(99, Mathf.FloorToInt(Progress * 100f));
            // A report is skipped unless it moves at least 5 points, reaches 100 or follows a
            // failure mark: from 40, a 43 is skipped and a 45 is sent.
            if (_reportedName == Name && _reported >= 0
                && (percent == _reported || _reported != FailedMark && percent < 100 && percent < _reported + 5))
                return;
            _reportedName = Name;
            _reported = percent;
            ServerReportRpc(Name, (byte)percent);
        }

        // ------------------------------------------------------------------ ЦИКЛ

        void Update()
        {
            // The NetworkObject is looked up lazily, and nothing runs until it is spawned.
            if (_networkObject == null)
                _networkObject = GetComponent<NetworkObject>();
            if (_networkObject == null || !_networkObject.IsSpawned)
                return;
            if (IsServerInitialized)
                ServerTick();
            if (IsClientInitialized)
                ClientTick();
        }

        private void ServerTick()
        {
            // 1. Кто просил сведения, а хеш досчитался потом.
            for (int i = _infoWaiting.Count - 1; i >= 0; i--)
            {
                var item = _infoWaiting[i];
                if (!_facts.TryGetValue(item.Value, out var facts))   // файл уже выгнали из раздачи
                {
                    _infoWaiting.RemoveAt(i);
                    continue;
                }
                // Requests stay queued until their hash finishes.
                if (!facts.Hash.IsCompleted)
                    continue;
                _infoWaiting.RemoveAt(i);
                // A faulted hash is answered like a missing file: size -1 and an empty hash.
                if (item.Key.IsActive)
                    TargetInfoRpc(item.Key, item.Value,
                                  facts.Hash.IsFaulted ? -1 : facts.Size,
                                  facts.Hash.IsFaulted ? string.Empty : facts.Hash.Result);
            }

            // 2. Бюджет байт на секунду.
            float rate = RateForTests ?? (_config != null ? _config.TransferBytesPerSecond : 0f);
            bool unlimited = rate <= 0f;
            // The budget grows by rate times frame time, capped at half a second's worth: at 1
            // MB/s that is 512 KB, a burst of 8 chunks; unlimited resets it to 1 so the whole
            // queue drains.
            _budget = unlimited ? 1f : Mathf.Min(_budget + rate * Time.unscaledDeltaTime, rate * 0.5f);

            // A chunk goes out while any budget remains, so one send may overdraw it.
            while (_queue.Count > 0 && _budget > 0f)
            {
                var request = _queue.Dequeue();
                // The per-client count is decremented even for closed connections, so their slots
                // free up.
                if (_queuedPerClient.TryGetValue(request.Connection.ClientId, out int q))
                    _queuedPerClient[request.Connection.ClientId] = Math.Max(0, q - 1);
                if (!request.Connection.IsActive)
                    continue;

                byte[] data = ReadChunk(request.Name, request.Index);
                // An empty read is charged 8 KB so repeated failures still consume budget.
                _budget = unlimited ? 1f : _budget - (data.Length > 0 ? data.Length : 8 * 1024);
                ServedBytes += data.Length;
                TargetChunkRpc(request.Connection, request.Name, request.Index, data);
            }
        }

        /// <summary>
        /// Returns an empty array for an unservable name, an offset past the end, a file that
        /// shrank mid-read or an IOException; the client treats that as a bad chunk and retries.
        /// </summary>
        private byte[] ReadChunk(string name, int index)
        {
            try
            {
                string path = ServedPath(name);
                if (path == null)
                    return new byte[0];
                // Opening per chunk with FileShare.ReadWrite lets the file be read while another
                // handle writes it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long offset = (long)index * ChunkSize;
                    if (offset >= stream.Length)
                        return new byte[0];
                    var buffer = new byte[Math.Min(ChunkSize, stream.Length - offset)];
                    stream.Position = offset;
                    // Read читает сколько получится: короткое чтение — не кусок
                    int read = 0;
                    while (read < buffer.Length)
                    {
                        int n = stream.Read(buffer, read, buffer.Length - read);
                        if (n <= 0)
                            return new byte[0];              // файл укоротился
                        read += n;
                    }
                    return buffer;
                }
            }
            catch (IOException)
            {
                return new byte[0];
            }
        }

        private void ClientTick()
        {
            switch (State)
            {
                case FilmTransferState.WaitingInfo:
                    if (Time.unscaledTime - _lastActivity > InfoTimeout)
                        Fail("хост не ответил");
                    break;

                case FilmTransferState.Downloading:
                    if (Time.unscaledTime - _lastActivity > ChunkTimeout)
                    {
                        // With ChunkTimeout 10 and MaxRetries 3, the fourth consecutive stall,
                        // about 40 seconds without an accepted chunk, fails the transfer.
                        if (++_retries > MaxRetries)
                            Fail("хост перестал отдавать файл");
                        else
                        {
                            Debug.LogWarning(
                                $"[Cinema] передача «{Name}»: кусков нет {ChunkTimeout} с, повтор {_retries} " +
                                $"(с куска {_nextWrite} из {_chunks})");
                            _lastActivity = Time.unscaledTime;
                            // Rewinding to _nextWrite re-requests the whole window; copies of
                            // chunks already written arrive with a lower index and are ignored.
                            _nextRequest = _nextWrite;
                            RequestMore();
                        }
                    }
                    break;

                case FilmTransferState.Verifying:
                    if (_verifying != null && _verifying.IsCompleted)
                        FinishVerify();
                    break;
            }
            // Called every tick; ReportProgress throttles what actually reaches the host.
            ReportProgress();
        }

        /// <summary>
        /// FactsFor replaces the entry when Size or Ticks no longer match the file on disk.
        /// </summary>
        private sealed class FileFacts
        {
            public long Size;
            public long Ticks;
            public Task<string> Hash;
        }

        /// <summary>
        /// ServerChunkRpc enqueues one per accepted request and ServerTick serves them first in,
        /// first out.
        /// </summary>
        private readonly struct ChunkRequest
        {
            public ChunkRequest(NetworkConnection connection, string name, int index)
            {
                Connection = connection;
                Name = name;
                Index = index;
            }

            public NetworkConnection Connection { get; }
            public string Name { get; }
            public int Index { get; }
        }
    }
}
