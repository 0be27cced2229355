// Stand-in for the cinema service on the VPS that a dedicated server asks to fetch YouTube videos
// (CinemaConfig.CinemaServerUrl, token COA_CINEMA_TOKEN), speaking what CinemaServerFetch speaks,
// on loopback. YouTube can't be reached here, so a fetch takes the video from a local library
// folder (<id>.mp4, as the yt-dlp stand-in serves them) and copies it into its films folder piece
// by piece, reporting its percent; the films are then served to the viewers' players.
//   POST /fetch {"id": "<video id>"}  (Authorization: Bearer <token>)  -> 202 {"job"}
//   GET  /fetch/<job>                 (Authorization: Bearer <token>)  -> {"state": running|done|failed,
//                                                                           "percent", "file", "error"}
//   GET  /films/<file>                                                 -> the film
// A wrong token is answered 401, an unknown job 404. Run it on its own with
//   dotnet run --project stubs/CinemaService -- --port 8790 --library <folder> [--films <folder>]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CinemaService
{
    public sealed class Service : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly string _token;
        readonly string _library;
        readonly string _films;
        readonly ConcurrentDictionary<string, JsonObject> _jobs = new();

        public Service(int port, string token, string library, string films)
        {
            _token = token;
            _library = library;
            _films = films;
            Directory.CreateDirectory(films);
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseUrl { get; }

        static int Main(string[] args)
        {
            string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            using var service = new Service(int.Parse(Arg("--port", "8790")), Environment.GetEnvironmentVariable("COA_CINEMA_TOKEN"),
                Arg("--library", Path.Combine(AppContext.BaseDirectory, "library")), Arg("--films", Path.Combine(Path.GetTempPath(), "cinema-service-films")));
            Console.WriteLine("Cinema service stand-in on " + service.BaseUrl);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            try
            {
                if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "films")
                {
                    string file = Path.Combine(_films, Path.GetFileName(Uri.UnescapeDataString(path[1])));
                    if (!File.Exists(file)) { Reply(context, 404, new JsonObject { ["error"] = "no such film" }); return; }
                    byte[] film = File.ReadAllBytes(file);
                    context.Response.ContentType = "video/mp4";
                    context.Response.ContentLength64 = film.Length;
                    context.Response.OutputStream.Write(film);
                    context.Response.Close();
                    return;
                }
                if (!string.IsNullOrEmpty(_token) && request.Headers["Authorization"] != "Bearer " + _token)
                {
                    Reply(context, 401, new JsonObject { ["error"] = "bad token" });
                    return;
                }
                if (request.HttpMethod == "POST" && path.Length == 1 && path[0] == "fetch")
                {
                    string id = (string)JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())?["id"];
                    string job = Guid.NewGuid().ToString("N");
                    _jobs[job] = new JsonObject { ["state"] = "running", ["percent"] = 0 };
                    Task.Run(() => Fetch(job, id));
                    Reply(context, 202, new JsonObject { ["job"] = job });
                    return;
                }
                if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "fetch" && _jobs.TryGetValue(path[1], out JsonObject status))
                {
                    lock (status) Reply(context, 200, status);
                    return;
                }
                Reply(context, 404, new JsonObject { ["error"] = "not found" });
            }
            catch (Exception e)
            {
                Reply(context, 500, new JsonObject { ["error"] = e.Message });
            }
        }

        /// <summary>"Downloads" the video: copies it from the library in eight pieces.</summary>
        void Fetch(string job, string id)
        {
            JsonObject status = _jobs[job];
            string source = Path.Combine(_library, Path.GetFileName(id ?? string.Empty) + ".mp4");
            if (string.IsNullOrEmpty(id) || !File.Exists(source))
            {
                lock (status) { status["state"] = "failed"; status["error"] = id + ": Video unavailable"; }
                return;
            }
            byte[] data = File.ReadAllBytes(source);
            string name = id + ".mp4";
            using (var film = new FileStream(Path.Combine(_films, name + ".part"), FileMode.Create))
                for (int step = 1; step <= 8; step++)
                {
                    film.Write(data, data.Length * (step - 1) / 8, data.Length * step / 8 - data.Length * (step - 1) / 8);
                    lock (status) status["percent"] = step * 100 / 8;
                    Thread.Sleep(60);
                }
            File.Move(Path.Combine(_films, name + ".part"), Path.Combine(_films, name), true);
            lock (status) { status["state"] = "done"; status["file"] = name; }
        }

        static void Reply(HttpListenerContext context, int code, JsonObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
