/*
 * Has a remote service download a video and exposes the progress of that job. Start clears the
 * results and runs Run on the thread pool. Run posts the order and then polls the job every half
 * second until it reports done or failed, or until the job is cancelled. Progress, the error and
 * the file link are written to volatile fields, so other threads can poll the properties. Any
 * exception, whether from cancellation, HTTP, JSON or a reported failure, ends in the Failed state
 * with a message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MineRex.Cinema
{
    /// <summary>
    /// Скачивание на выделенном сервере: ролик качает кино-сервис на VPS, а зрители играют файл прямо с
    /// него. POST {адрес}/fetch {"id"} с токеном → {"job"}; GET {адрес}/fetch/{job} раз в полсекунды →
    /// {"state": running|done|failed, "percent", "file", "error"}; готовый файл — {адрес}/films/{file},
    /// эта ссылка и есть FileName.
    /// </summary>
    public sealed class CinemaServerFetch : IFilmFetch
    {
        private const int PollMilliseconds = 500;
        /// <summary>
        /// One HttpClient is shared by every instance, with a 30-second limit on each request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _baseUrl;
        private readonly string _token;
        /// <summary>
        /// Written by the background task and read from other threads, hence volatile.
        /// </summary>
        private volatile FetchState _state;
        private volatile int _percent;
        private volatile string _error;
        private volatile string _file;
        private CancellationTokenSource _cancel;

        public CinemaServerFetch(string baseUrl, string token)
        {
            _baseUrl = NormalizeBaseUrl(baseUrl);
            _token = token;
        }

        public FetchState State => _state;
        public int PercentDone => _percent;
        public string Error => _error;
        public string FileName => _file;
        public Task Completion { get; private set; }

        /// <summary>Без пробелов и «/» в конце; без схемы — http://.</summary>
        public static string NormalizeBaseUrl(string url)
        {
            string s = (url ?? string.Empty).Trim().TrimEnd('/');
            return s.Length == 0 || CinemaPlaylist.IsLink(s) ? s : "http://" + s;
        }

        public bool Start(string videoId, string folder)
        {
            // A second Start while a job runs is refused and changes nothing.
            if (_state == FetchState.Running) return false;
            _percent = 0;
            _error = null;
            _file = null;
            // Без адреса сервиса качать нечем.
            if (_baseUrl.Length == 0)
            {
                _state = FetchState.Failed;
                _error = "no-tool";
                return false;
            }
            _state = FetchState.Running;
            _cancel = new CancellationTokenSource();
            CancellationToken cancel = _cancel.Token;
            // Completion lets callers await the background run; Start returns at once.
            Completion = Task.Run(() => Run(videoId, cancel));
            return true;
        }

        /// <summary>
        /// Does nothing before the first Start.
        /// </summary>
        public void Cancel() => _cancel?.Cancel();

        private async Task Run(string videoId, CancellationToken cancel)
        {
            try
            {
                var order = Request(HttpMethod.Post, "/fetch");
                order.Content = new StringContent(new JObject { ["id"] = videoId }.ToString(), Encoding.UTF8, "application/json");
                string job = (string)(await Send(order, cancel))["job"];
                while (true)
                {
                    // The delay comes first, so the first status poll happens half a second after
                    // the order; cancellation throws here or in Send.
                    await Task.Delay(PollMilliseconds, cancel);
                    JObject status = await Send(Request(HttpMethod.Get, "/fetch/" + Uri.EscapeDataString(job)), cancel);
                    switch ((string)status["state"])
                    {
                        case "done":
                            _file = _baseUrl + "/films/" + Uri.EscapeDataString((string)status["file"]);
                            _percent = 100;
                            _state = FetchState.Done;
                            return;
                        case "failed":
                            // Thrown so that a reported failure takes the same catch path as
                            // network errors.
                            throw new InvalidOperationException((string)status["error"] ?? "кино-сервис не скачал ролик");
                        default:
                            // Capped at 99 so 100 appears only when done; a missing percent reads
                            // as 0.
                            _percent = Math.Clamp((int?)status["percent"] ?? 0, 0, 99);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // On cancellation a fixed message replaces the exception text.
                _error = cancel.IsCancellationRequested ? "скачивание отменено" : ex.Message;
                UnityEngine.Debug.LogWarning("[Cinema] кино-сервис, " + videoId + ": " + _error);
                // The state is set after the error, so a reader that sees Failed also finds the
                // message.
                _state = FetchState.Failed;
            }
        }

        private HttpRequestMessage Request(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            if (!string.IsNullOrEmpty(_token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            return request;
        }

        private static async Task<JObject> Send(HttpRequestMessage request, CancellationToken cancel)
        {
            using (request)
            using (HttpResponseMessage response = await Http.SendAsync(request, cancel))
            {
                string body = await response.Content.ReadAsStringAsync(cancel);
                // A non-success reply becomes an exception carrying the status code and the
                // trimmed body, if there is one.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("кино-сервис ответил " + (int)response.StatusCode + (body.Length > 0 ? ": " + body.Trim() : string.Empty));
                // A body that is not a JSON object throws here, and Run reports it as a failure.
                return JObject.Parse(body);
            }
        }
    }
}
