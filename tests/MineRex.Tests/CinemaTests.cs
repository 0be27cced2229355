using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Cinema;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Player;
using MineRex.Stadium;
using TMPro;
using UnityEngine;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The venues as the host's "WorldNew" holds them, hosted from the menu with the host's own
    /// player; other viewers are simulated clients. The film library, the cache and the resume
    /// file live in the test's data folder, the tools (the yt-dlp stand-in, Debian's ffmpeg) are
    /// linked into a folder that FilmConverter.ToolOverride names, and the yt-dlp stand-in and
    /// the cinema-service stand-in serve a library folder.
    /// </summary>
    public abstract class VenueTest : AvatarTest
    {
        protected readonly string Films, Library, Tools;

        protected VenueTest()
        {
            Films = Folder("Films");
            Library = Folder("Library");
            Tools = Folder("Tools");
            CinemaPlaylist.Folder = Films;
            FilmCache.Root = Path.Combine(DataPath, "Cache", "cinema");
            CinemaResume.PathOverride = Path.Combine(DataPath, CinemaResume.FileName);
            CinemaResume.Reset();
            MusicPlaylist.Folder = Path.Combine(StreamingAssets.EffectiveRoot, "Music");
            FilmConverter.ToolOverride = Tools;
            Environment.SetEnvironmentVariable("YT_DLP_STANDIN_LIBRARY", Library);
            Environment.SetEnvironmentVariable("COA_CINEMA_TOKEN", null);
        }

        protected string Folder(string name) => Directory.CreateDirectory(Path.Combine(DataPath, name)).FullName;

        protected static CinemaScreen Screen => UnityEngine.Object.FindAnyObjectByType<CinemaScreen>();
        protected static StadiumMusic Music => UnityEngine.Object.FindAnyObjectByType<StadiumMusic>();
        protected static string Label => Find("ScreenLabel").GetComponent<TextMeshPro>().text;

        /// <summary>Puts a tool into the tools folder.</summary>
        protected void Tool(string name, string target) => File.CreateSymbolicLink(Path.Combine(Tools, name), target);

        protected void YtDlp() => Tool("yt-dlp", Path.Combine(AppContext.BaseDirectory, "yt-dlp"));

        /// <summary>A blank film in the library folder (an MP4 header with its length, then blank picture data).</summary>
        protected byte[] Film(string name, float seconds, int size = 20_000)
        {
            byte[] film = Mp4(seconds, size);
            File.WriteAllBytes(Path.Combine(Films, name), film);
            return film;
        }

        /// <summary>A video the stand-ins serve: &lt;id&gt;.mp4 with its title.</summary>
        protected byte[] Video(string id, string title, float seconds = 30f)
        {
            byte[] film = Mp4(seconds, 50_000);
            File.WriteAllBytes(Path.Combine(Library, id + ".mp4"), film);
            File.WriteAllText(Path.Combine(Library, id + ".title"), title);
            return film;
        }

        protected static byte[] Mp4(float seconds, int size)
        {
            static byte[] Be(long value, int count)
            {
                var bytes = new byte[count];
                for (int i = count - 1; i >= 0; i--, value >>= 8) bytes[i] = (byte)value;
                return bytes;
            }
            static byte[] Box(string type, params byte[][] parts)
            {
                byte[] body = parts.SelectMany(p => p).ToArray();
                return Be(body.Length + 8, 4).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
            }
            var movie = new byte[100];
            Be(1000, 4).CopyTo(movie, 12);
            Be((long)(seconds * 1000), 4).CopyTo(movie, 16);
            var track = new byte[84];
            Be(64L << 16, 4).CopyTo(track, 76);
            Be(36L << 16, 4).CopyTo(track, 80);
            byte[] head = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4])
                .Concat(Box("moov", Box("mvhd", movie), Box("trak", Box("tkhd", track)))).ToArray();
            var picture = new byte[Math.Max(0, size - head.Length - 8)];
            new System.Random(size).NextBytes(picture);
            return head.Concat(Box("mdat", picture)).ToArray();
        }

        /// <summary>Steps frames until the condition holds (fetches, hashes and film headers finish on other threads).</summary>
        protected static void Until(Func<bool> condition, float seconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
            {
                Frames(1);
                Thread.Sleep(1);
            }
            Assert.True(condition());
        }

        protected static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    }

    public class CinemaJobTests : VenueTest
    {
        [Fact]
        public void TheHostPlaysAFilmFromTheLibraryInSyncForEveryone_ViewersMaySendOnlyLinks()
        {
            File.WriteAllText(Path.Combine(Films, CinemaPlaylist.FileName),
                "[{\"title\": \"Премьера мая\", \"source\": \"b_premiere.mp4\"}, {\"title\": \"Пропавший\", \"source\": \"gone.mp4\"}]");
            Film("b_premiere.mp4", 120f);
            Film("a_second.mp4", 60f);
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;
            Assert.Equal(new[] { "Премьера мая", "a second" }, screen.Entries.Select(e => e.Title));

            screen.RequestTogglePlay();
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("b_premiere.mp4", screen.Source);
            Assert.Equal(120f, screen.Length);
            Assert.Equal(Loc.T("cinema.nowplaying", "Премьера мая"), Find("NowPlaying").GetComponent<TextMeshPro>().text);
            Seconds(2f);
            Assert.InRange(screen.VideoTime, screen.ExpectedPosition - 0.6, screen.ExpectedPosition + 0.6);

            screen.RequestTogglePlay();
            Frames(1);
            float paused = screen.ExpectedPosition;
            Assert.False(screen.VideoIsPlaying);
            Assert.Equal(Loc.T("cinema.paused"), Label);
            screen.RequestSeekBy(30f);
            Frames(1);
            Assert.Equal(paused + 30f, screen.ExpectedPosition, 2);
            Assert.Equal(paused + 30f, screen.VideoTime, 2);

            using (RpcCaller.SpeakFor(viewer))
            {
                screen.RequestTogglePlay();
                screen.RequestSeekBy(-30f);
                screen.RequestSelect("a_second.mp4", "Чужой выбор");
            }
            Frames(1);
            Assert.Equal("b_premiere.mp4", screen.Source);
            Assert.False(screen.IsPlaying);
            Assert.Equal(paused + 30f, screen.ExpectedPosition, 2);

            screen.RequestStep(1);
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("a_second.mp4", screen.Source);

            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("  http://127.0.0.1:9/live.mp4 ");
            Frames(1);
            Assert.Equal("http://127.0.0.1:9/live.mp4", screen.Source);
            Until(() => screen.HasFailed);
            Seconds(3f);
            Assert.EndsWith("\n" + Loc.T("cinema.failed"), Label);
        }

        [Fact]
        public void AVideoAndAPlaylistFetchedByLinkShowTheirProgressToAllAndPlay()
        {
            YtDlp();
            Video("dQw4w9WgXcQ", "Клип: лучший");
            Video("aaaaaaaaaaa", "Второй");
            Video("bbbbbbbbbbb", "Третий");
            File.WriteAllLines(Path.Combine(Library, "PLvenue.list"), new[] { "aaaaaaaaaaa", "bbbbbbbbbbb" });
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;

            GUIUtility.systemCopyBuffer = " https://youtu.be/dQw4w9WgXcQ ";
            screen.PasteFromClipboard();
            Until(() => screen.DownloadFraction > 0f);
            Assert.True(screen.HasDownload);
            Assert.StartsWith(Loc.T("cinema.yt.downloading", "").TrimEnd('%'), screen.PreparationStatus);
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("Клип лучший.mp4", screen.Source);
            Assert.Equal("Клип лучший", screen.Title);
            Assert.Equal(string.Empty, screen.PreparationStatus);
            Assert.False(screen.HasDownload);
            Assert.Single(Directory.GetFiles(Path.Combine(Films, ".youtube-session"), "*.mp4", SearchOption.AllDirectories));

            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("https://www.youtube.com/playlist?list=PLvenue");
            Until(() => screen.PreparationStatus == Loc.T("cinema.yt.listreading"));
            Until(() => screen.PreparationStatus.StartsWith(Loc.T("cinema.yt.queue", 0, 1, 2).Split(':')[0]));
            Until(() => screen.Source == "Второй.mp4");
            Until(() => !screen.HasDownload);
            Assert.Equal(new[] { "Второй.mp4", "Клип лучший.mp4", "Третий.mp4" }, screen.Entries.Select(e => e.Source).OrderBy(s => s));
        }

        [Fact]
        public void ADedicatedServerFetchesThroughTheCinemaServiceAndViewersGetItsLink()
        {
            byte[] video = Video("dQw4w9WgXcQ", "Клип");
            using var service = new CinemaService.Service(FreePort(), "secret", Library, Folder("Served"));
            Environment.SetEnvironmentVariable("COA_CINEMA_TOKEN", "secret");
            // The -coa-dedicated argument: the program starts as a dedicated server and loads the world.
            typeof(DedicatedServer).GetField("_isDedicated", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            Boot(DataPath);
            Until(() => ActiveScene == SceneNames.WorldNew && Screen != null && Screen.CanControl);
            CinemaScreen screen = Screen;
            typeof(CinemaConfig).GetField("_cinemaServerUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(screen.Config, service.BaseUrl + "/");
            NetworkConnection viewer = Manager.ServerManager.AddSimulatedClient();
            Frames(1);

            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=42s");
            Until(() => screen.PreparationStatus.StartsWith(Loc.T("cinema.yt.downloading", "").TrimEnd('%')));
            Until(() => screen.Source.Length > 0);
            Assert.Equal(service.BaseUrl + "/films/dQw4w9WgXcQ.mp4", screen.Source);
            Assert.Equal(video, new HttpClient().GetByteArrayAsync(screen.Source).Result);
            Assert.True(screen.IsPlaying);
        }

        [Fact]
        public void AFilmInAnotherFormatIsConvertedToMp4WithFfmpegAndPlayed()
        {
            Tool("ffmpeg.exe", "/usr/bin/ffmpeg");
            Tool("ffprobe.exe", "/usr/bin/ffprobe");
            Ffmpeg("-f lavfi -i testsrc=duration=2:size=64x36:rate=10 -c:v mpeg4", Path.Combine(Films, "Old_film.avi"));
            HostWithPlayer();
            CinemaScreen screen = Screen;

            Until(() => screen.VideoIsPlaying);
            Assert.Equal("Old_film.mp4", screen.Source);
            Assert.Equal(2f, screen.Length, 1);
            Assert.Equal(new[] { "Old_film.avi", "Old_film.mp4" }, Directory.GetFiles(Films).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(CinemaPlaylist.PendingConversions());
        }

        [Fact]
        public void AViewerWithoutTheFilmGetsItFromTheHostInChunksVerifiedIntoItsCache()
        {
            byte[] film = Film("Shared.mp4", 90f, 300_000);
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;
            FilmTransfer transfer = screen.GetComponent<FilmTransfer>();
            // This copy plays as a viewer that lacks the file: it always fetches from the host.
            transfer.ForceDownload = true;

            screen.RequestSelect("Shared.mp4", "Общий");
            Until(() => transfer.State == FilmTransferState.Ready && screen.VideoIsPlaying);
            Assert.Equal(FilmCache.PathFor("Shared.mp4"), transfer.ReadyPath);
            Assert.Equal(film, File.ReadAllBytes(transfer.ReadyPath));
            Assert.True(FilmCache.IsComplete("Shared.mp4", film.Length, Sha256(film)));
            Assert.Equal(film.Length, transfer.ServedBytes);

            // A simulated viewer asks for the same film: the host sends its connection every chunk,
            // and its progress report shows on the host's paused screen.
            using (RpcCaller.SpeakFor(viewer))
            {
                Rpc(transfer, "ServerInfoRpc", "Shared.mp4");
                for (int i = 0; i * FilmTransfer.ChunkSize < film.Length; i++) Rpc(transfer, "ServerChunkRpc", "Shared.mp4", i);
                Rpc(transfer, "ServerReportRpc", "Shared.mp4", (byte)40);
            }
            screen.RequestTogglePlay();
            Frames(2);
            Assert.Equal(2L * film.Length, transfer.ServedBytes);
            Assert.Equal(1, transfer.LoadingViewers("Shared.mp4"));
            Assert.Equal(Loc.T("cinema.paused") + "\n" + Loc.T("cinema.viewersloading", 1), Label);
            Assert.Equal(FilmTransferState.Ready, transfer.State);
        }

        static void Ffmpeg(string arguments, string output)
        {
            using Process ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-y -v error " + arguments + " \"" + output + "\"") { RedirectStandardError = true });
            ffmpeg.WaitForExit();
            Assert.True(ffmpeg.ExitCode == 0, ffmpeg.StandardError.ReadToEnd());
        }

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
