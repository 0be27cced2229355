// Stand-in for yt-dlp, the YouTube downloader the cinema's host runs (YouTubeFetcher,
// YouTubePlaylistReader). YouTube can't be reached here, so it serves a local library folder
// ($YT_DLP_STANDIN_LIBRARY, else "library" next to this program): a video is <id>.mp4 with its
// title on the first line of <id>.title (else the id), a playlist is <list id>.list with one
// video id a line. It takes the arguments those callers pass and answers as yt-dlp does:
//   [--newline] [--progress] [--no-playlist] [-f F] [--merge-output-format mp4] [-o TEMPLATE]
//     [--print after_move:filepath] [--] URL     copies the video to TEMPLATE (%(title)s,
//     %(id)s, %(ext)s) through a .part file, printing "[download]  42.0% of ..." lines (on
//     stderr when --print is given, as yt-dlp's quiet mode does), then the file's path
//   --flat-playlist --print id [--] URL          prints the playlist's video ids
// An unknown video or playlist ends with an "ERROR: ..." line on stderr and exit code 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class Program
{
    static readonly string[] WithValue = { "-f", "--format", "--merge-output-format", "-o", "--output", "--print", "-O" };

    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        var options = new Dictionary<string, string>();
        var flags = new HashSet<string>();
        string url = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--") { url = args.Skip(i + 1).FirstOrDefault(); break; }
            if (WithValue.Contains(args[i]) && i + 1 < args.Length) options[args[i]] = args[++i];
            else if (args[i].StartsWith("-")) flags.Add(args[i]);
            else url = args[i];
        }
        if (url == null) return Fail("You must provide at least one URL.");
        string library = Environment.GetEnvironmentVariable("YT_DLP_STANDIN_LIBRARY") is { Length: > 0 } set
            ? set : Path.Combine(AppContext.BaseDirectory, "library");
        var uri = new Uri(url.Contains("://") ? url : "https://" + url);
        string Query(string key) => uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0] == key).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();

        if (flags.Contains("--flat-playlist"))
        {
            string list = Query("list");
            string listFile = Path.Combine(library, list + ".list");
            if (list == null || !File.Exists(listFile)) return Fail($"[youtube:tab] {list}: The playlist does not exist");
            foreach (string id in File.ReadAllLines(listFile).Select(l => l.Trim()).Where(l => l.Length > 0)) Console.WriteLine(id);
            return 0;
        }

        string video = uri.Host == "youtu.be" ? uri.AbsolutePath.Trim('/') : Query("v");
        string source = Path.Combine(library, video + ".mp4");
        if (string.IsNullOrEmpty(video) || !File.Exists(source)) return Fail($"[youtube] {video}: Video unavailable");
        string titleFile = Path.Combine(library, video + ".title");
        string title = File.Exists(titleFile) ? File.ReadLines(titleFile).FirstOrDefault()?.Trim() ?? video : video;
        string template = options.GetValueOrDefault("-o") ?? options.GetValueOrDefault("--output") ?? "%(title)s [%(id)s].%(ext)s";
        string target = Path.GetFullPath(template.Replace("%(title)s", title.Replace('/', '_').Replace('\\', '_'))
            .Replace("%(id)s", video).Replace("%(ext)s", "mp4"));
        string print = options.GetValueOrDefault("--print");
        TextWriter progress = print != null ? Console.Error : Console.Out;

        progress.WriteLine($"[youtube] Extracting URL: {url}");
        progress.WriteLine($"[info] {video}: Downloading 1 format(s): 18");
        progress.WriteLine($"[download] Destination: {target}");
        byte[] data = File.ReadAllBytes(source);
        string size = (data.Length / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + "KiB";
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (var part = new FileStream(target + ".part", FileMode.Create))
        {
            const int Steps = 8;
            for (int step = 1; step <= Steps; step++)
            {
                int from = data.Length * (step - 1) / Steps, to = data.Length * step / Steps;
                part.Write(data, from, to - from);
                part.Flush();
                string percent = (100.0 * step / Steps).ToString("0.0", CultureInfo.InvariantCulture).PadLeft(5);
                progress.WriteLine(step < Steps
                    ? $"[download] {percent}% of {size,10} at  1.00MiB/s ETA 00:01"
                    : $"[download] 100% of {size,10} in 00:00:01 at 1.00MiB/s");
                progress.Flush();
                Thread.Sleep(60);
            }
        }
        File.Move(target + ".part", target, true);
        if (print == "after_move:filepath") Console.WriteLine(target);
        return 0;
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine("ERROR: " + message);
        return 1;
    }
}
