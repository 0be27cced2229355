/*
 * Converts one source file at a time into an .mp4 in the same folder by running ffmpeg on a worker
 * task. Start looks up the tool and sets the state to Running. Run then asks ffprobe for the video
 * codec, builds the command line, and reads ffmpeg's stderr for the total duration and the current
 * time to work out a percentage. ffmpeg writes to a .part file, which is renamed to the target
 * name only after a zero exit code. The main thread can poll the volatile fields while the worker
 * writes them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;

namespace MineRex.Cinema
{
    // Turns a downloaded film into an MP4 the player can open.
    //
    // H.264 video is copied as it is; any other video is re-encoded to H.264. Audio is
    // always converted to AAC.
    //
    // Runs off the main thread and reports progress through State and PercentDone.
    public sealed class FilmConverter
    {
        private const string PartExtension = ".part"; // ffmpeg writes here, renamed to a full basename before use
        /// <summary>
        /// Matches the header line, e.g. "Duration: 01:02:03.50"; group 3 keeps the fraction of a
        /// second.
        /// </summary>
        private static readonly Regex Duration = new(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Matches progress lines, e.g. "time=00:10:00.00", which come from the same stderr stream.
        /// </summary>
        private static readonly Regex Time = new(@"time=\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.Compiled);

        /// <summary>
        /// Written by the worker and read by the main thread. volatile makes each single write
        /// visible, but the fields are not updated together as one unit.
        /// </summary>
        private volatile FetchState _state;
        private volatile int _percent;
        private volatile string _error;
        private volatile string _file;
        private volatile string _source;
        /// <summary>
        /// Set only while ffmpeg runs, so Cancel has a process to kill; cleared in Run's finally
        /// block.
        /// </summary>
        private Process _process;

        // Optional path to ffmpeg.exe, handed to the tool lookup.
        public static string ToolOverride { get; set; }

        public FetchState State => _state;
        public int PercentDone => _percent;
        public string Error => _error;
        public string Source => _source;
        public string FileName => _file;

        public static string FindFfmpeg()
        {
            return YouTubeFetcher.FindTool("ffmpeg.exe", ToolOverride);
        }

        // <stem>.mp4, sanitised the same way as a downloaded file name.
        public static string TargetName(string sourceName)
        {
            var stem = YouTubeFetcher.SafeFileName(Path.GetFileNameWithoutExtension(sourceName));
            // If sanitising leaves an empty stem, the name falls back to film.mp4.
            return (stem.Length > 0 ? stem : "film") + ".mp4";
        }

        public static bool TryParseDuration(string line, out double seconds)
        {
            return TryParse(Duration, line, out seconds);
        }

        public static bool TryParseTime(string line, out double seconds)
        {
            return TryParse(Time, line, out seconds);
        }

        private static bool TryParse(Regex regex, string line, out double seconds)
        {
            seconds = 0;
            if (line == null) return false;
            var match = regex.Match(line);
            if (!match.Success) return false;
            // Worked example: 01:02:03.5 gives 1*3600 + 2*60 + 3.5 = 3723.5 seconds. Hours may
            // have any number of digits; minutes and whole seconds have exactly two.
            seconds = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600d +
                      int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60d +
                      double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            return true;
        }

        // Each path is wrapped in double quotes with any quotes inside it stripped, so
        // it stays a single argument.
        public static string BuildArguments(string input, string output, bool videoIsH264)
        {
            // -y lets ffmpeg overwrite a leftover .part file. -nostdin keeps it from waiting on
            // console input.
            var args = new StringBuilder("-y -hide_banner -nostdin -i ");
            args.Append(Quote(input)).Append(' ');
            // copy the picture when it is already H.264 (fast, lossless); otherwise
            // rebuild it as H.264.
            args.Append(videoIsH264
                ? "-c:v copy "
                : "-c:v libx264 -preset veryfast -crf 22 -pix_fmt yuv420p ");
            // +faststart puts the index at the front so playback can begin early. -f mp4 is needed
            // because the .part extension gives ffmpeg no format hint.
            args.Append("-c:a aac -b:a 192k -movflags +faststart -f mp4 ");
            args.Append(Quote(output));
            return args.ToString();
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", string.Empty) + "\"";
        }

        public bool Start(string sourceName, string folder)
        {
            // A second Start while a job runs is refused and leaves that job's progress and error
            // untouched.
            if (_state == FetchState.Running) return false;
            _percent = 0;
            _error = null;
            _file = null;
            _source = sourceName;

            var tool = FindFfmpeg();
            if (tool == null)
            {
                _state = FetchState.Failed;
                _error = "no-tool";
                return false;
            }
            _state = FetchState.Running;
            // Not awaited: the result shows up only through State, so callers poll it.
            Task.Run(() => Run(tool, sourceName, folder));
            return true;
        }

        public void Cancel()
        {
            // A failed kill, e.g. when the process exits in between, is ignored.
            try { if (_process != null && !_process.HasExited) _process.Kill(); }
            catch (Exception) { }
        }

        private void Run(string tool, string sourceName, string folder)
        {
            var input = Path.Combine(folder, sourceName);
            var output = Path.Combine(folder, TargetName(sourceName));
            var part = output + PartExtension;
            var lastError = string.Empty;
            try
            {
                var h264 = ProbeIsH264(tool, input);
                var info = new ProcessStartInfo(tool, BuildArguments(input, part, h264))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true, // ffmpeg logs everything to stderr
                    StandardErrorEncoding = Encoding.UTF8,
                };
                using (var process = new Process { StartInfo = info })
                {
                    var total = 0d;
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (string.IsNullOrWhiteSpace(e.Data)) return;
                        lastError = e.Data.Trim();
                        // Duration appears in the header before any time= line. Until it is found,
                        // total stays 0 and progress lines are skipped, which avoids dividing by
                        // zero. With total 3600 and time 900, PercentDone becomes 25.
                        if (total <= 0 && TryParseDuration(e.Data, out var found)) { total = found; return; }
                        if (total <= 0 || !TryParseTime(e.Data, out var at)) return;
                        // Capped at 99, so 100 only ever means "the file is really there".
                        _percent = (int)Math.Min(99, at / total * 100);
                    };
                    _process = process;
                    process.Start();
                    process.BeginErrorReadLine();
                    // Six hours in milliseconds. On timeout the process is killed and the
                    // exception takes the failure path.
                    if (!process.WaitForExit(6 * 60 * 60 * 1000))
                    {
                        process.Kill();
                        throw new TimeoutException("конвертация дольше 6 часов");
                    }
                    process.WaitForExit(); // flush the async stderr reader
                    // lastError holds the last non-blank stderr line, which becomes the error
                    // message when there is one.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException(string.IsNullOrEmpty(lastError)
                            ? "ffmpeg завершился с ошибкой " + process.ExitCode
                            : lastError);
                }
                // File.Move does not overwrite, so an existing target from an earlier conversion
                // is removed first.
                if (File.Exists(output)) File.Delete(output);
                File.Move(part, output);
                _file = Path.GetFileName(output);
                _percent = 100;
                // State is set last, so a poller that sees Done can already read FileName and 100.
                _state = FetchState.Done;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Cinema] Конвертация " + sourceName + ": " + ex.Message);
                _error = ex.Message;
                _state = FetchState.Failed;
                // never leave a truncated file behind
                TryDelete(part);
            }
            finally
            {
                _process = null;
            }
        }

        // ffprobe is looked for next to ffmpeg. When it is missing we simply re-encode
        // unconditionally — still correct, just a little slower.
        private static bool ProbeIsH264(string ffmpeg, string input)
        {
            try
            {
                // GetDirectoryName can return null for a root path; the empty fallback then looks
                // for ffprobe.exe in the working directory.
                var probe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? string.Empty, "ffprobe.exe");
                if (!File.Exists(probe)) return false;
                // Prints only the codec name of the first video stream. The -- ends the options,
                // so the quoted path is read as the input.
                var info = new ProcessStartInfo(probe,
                    "-v error -select_streams v:0 -show_entries stream=codec_name -of default=nw=1:nk=1 -- " + Quote(input))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (var p = Process.Start(info))
                {
                    var codec = p.StandardOutput.ReadToEnd().Trim();
                    // Any probe error gives false, which means the video is re-encoded.
                    p.WaitForExit(30000);
                    return codec.StartsWith("h264", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
