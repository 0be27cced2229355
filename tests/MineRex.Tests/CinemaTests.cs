/*
 * Integration tests for the venue cinema. Most tests seed film files, tool links and a video
 * library under the test data folder, host the world with the host's player, and then drive
 * CinemaScreen, FilmTransfer, CinemaReactions and related components through their request
 * methods, stepping frames until background work shows. VenueTest's constructor points every
 * static path the cinema reads (playlist folder, cache root, resume file, music folder, tool
 * folder) into the test's data folder, so those statics are set before any world is hosted. Viewer
 * actions are simulated by wrapping calls in RpcCaller.SpeakFor with a guest connection, which
 * separates what only the host may do from what anyone may do. CinemaJobTests follow whole flows
 * across host and viewers; CinemaRuleTests pin single rules such as resume, auto-advance, drift
 * correction, link parsing, conversion, cache trimming and the cinema service's refusals.
 */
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
        /// <summary>
        /// Full paths of the three folders created under DataPath: Films is the cinema's library
        /// folder, Library holds what the yt-dlp tool and the cinema service serve, and Tools is
        /// where FilmConverter looks for executables.
        /// </summary>
        protected readonly string Films, Library, Tools;

        protected VenueTest()
        {
            Films = Folder("Films");
            Library = Folder("Library");
            Tools = Folder("Tools");
            // These statics are assigned in the constructor, before any test hosts the world, so
            // the screen reads its playlist, cache and resume file from this test's folders.
            CinemaPlaylist.Folder = Films;
            FilmCache.Root = Path.Combine(DataPath, "Cache", "cinema");
            CinemaResume.PathOverride = Path.Combine(DataPath, CinemaResume.FileName);
            // Reset runs after the resume path is redirected, so resume positions start from the
            // redirected file.
            CinemaResume.Reset();
            MusicPlaylist.Folder = Path.Combine(StreamingAssets.EffectiveRoot, "Music");
            FilmConverter.ToolOverride = Tools;
            // The yt-dlp tool linked by YtDlp reads the videos it serves from this folder, which
            // Video fills.
            Environment.SetEnvironmentVariable("YT_DLP_STANDIN_LIBRARY", Library);
            // Passing null deletes the variable, so a token set by the dedicated-server test does
            // not carry over into later tests in the same process.
            Environment.SetEnvironmentVariable("COA_CINEMA_TOKEN", null);
        }

        /// <summary>
        /// CreateDirectory also returns an existing folder, so calling Folder twice with one name
        /// gives the same full path without error.
        /// </summary>
        protected string Folder(string name) => Directory.CreateDirectory(Path.Combine(DataPath, name)).FullName;

        /// <summary>
        /// These are looked up on every access rather than kept, because each test hosts its own
        /// world and the objects differ between tests.
        /// </summary>
        protected static CinemaScreen Screen => UnityEngine.Object.FindAnyObjectByType<CinemaScreen>();
        protected static StadiumMusic Music => UnityEngine.Object.FindAnyObjectByType<StadiumMusic>();
        /// <summary>
        /// The label can hold several lines joined by newlines, which is why tests often match its
        /// last line with EndsWith.
        /// </summary>
        protected static string Label => Find("ScreenLabel").GetComponent<TextMeshPro>().text;

        /// <summary>Where a standing player's body is at (x, z) from a venue's centre, on its floor.</summary>
        protected static Vector3 In(string venue, float x, float z) => Find(venue).transform.position + new Vector3(x, 0.9f, z);

        /// <summary>Puts a tool into the tools folder.</summary>
        protected void Tool(string name, string target) => File.CreateSymbolicLink(Path.Combine(Tools, name), target);

        /// <summary>
        /// Links the yt-dlp executable from the test assembly's folder into Tools; tests that skip
        /// this call see the tool as missing.
        /// </summary>
        protected void YtDlp() => Tool("yt-dlp", Path.Combine(AppContext.BaseDirectory, "yt-dlp"));

        /// <summary>A blank film in the library folder (an MP4 header with its length, then blank picture data).</summary>
        protected byte[] Film(string name, float seconds, int size = 20_000)
        {
            // The bytes are returned so a test can compare cached or fetched copies byte for byte
            // with the original.
            byte[] film = Mp4(seconds, size);
            File.WriteAllBytes(Path.Combine(Films, name), film);
            return film;
        }

        /// <summary>A video the stand-ins serve: &lt;id&gt;.mp4 with its title.</summary>
        protected byte[] Video(string id, string title, float seconds = 30f)
        {
            // Each video has a fixed size and a .title file beside it; the asserts show that title
            // cleaned into a file name, e.g. "Клип: лучший" arrives as "Клип лучший.mp4".
            byte[] film = Mp4(seconds, 50_000);
            File.WriteAllBytes(Path.Combine(Library, id + ".mp4"), film);
            File.WriteAllText(Path.Combine(Library, id + ".title"), title);
            return film;
        }

        /// <summary>
        /// Builds a minimal ISO base media file: an ftyp box, a moov box holding an mvhd with
        /// timescale 1000 and the duration in milliseconds plus a trak/tkhd with a 64×36 picture
        /// size, then an mdat box that pads the file to size bytes. For seconds = 120 the mvhd
        /// duration is 120000 at timescale 1000.
        /// </summary>
        protected static byte[] Mp4(float seconds, int size)
        {
            // Writes value big-endian into count bytes, filling from the last byte and shifting
            // right by 8 each step; Be(1000, 4) gives 00 00 03 E8.
            static byte[] Be(long value, int count)
            {
                var bytes = new byte[count];
                for (int i = count - 1; i >= 0; i--, value >>= 8) bytes[i] = (byte)value;
                return bytes;
            }
            // A box is a 4-byte size that counts its own 8-byte header, then the 4-character ASCII
            // type, then the concatenated parts.
            static byte[] Box(string type, params byte[][] parts)
            {
                byte[] body = parts.SelectMany(p => p).ToArray();
                return Be(body.Length + 8, 4).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
            }
            // The version-0 mvhd body puts the timescale at offset 12 and the duration at offset
            // 16.
            var movie = new byte[100];
            Be(1000, 4).CopyTo(movie, 12);
            Be((long)(seconds * 1000), 4).CopyTo(movie, 16);
            // The tkhd body holds width at offset 76 and height at offset 80 in 16.16 fixed point,
            // hence the shifts by 16.
            var track = new byte[84];
            Be(64L << 16, 4).CopyTo(track, 76);
            Be(36L << 16, 4).CopyTo(track, 80);
            // The ftyp body is the "isom" brand followed by four zero bytes of minor version.
            byte[] head = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4])
                .Concat(Box("moov", Box("mvhd", movie), Box("trak", Box("tkhd", track)))).ToArray();
            // The picture length leaves room for the head and the 8-byte mdat header so the whole
            // file is exactly size bytes; Math.Max clamps at zero when size is smaller than the
            // header, and the file is then longer than size.
            var picture = new byte[Math.Max(0, size - head.Length - 8)];
            // Seeding with size makes the picture bytes depend only on size, so two films made
            // with the same seconds and size are byte-identical.
            new System.Random(size).NextBytes(picture);
            return head.Concat(Box("mdat", picture)).ToArray();
        }

        /// <summary>Steps frames until the condition holds (fetches, hashes and film headers finish on other threads).</summary>
        protected static void Until(Func<bool> condition, float seconds = 20f)
        {
            // One frame plus a 1 ms sleep per turn gives background threads time to finish between
            // checks.
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
            {
                Frames(1);
                Thread.Sleep(1);
            }
            // The condition is checked once more after the loop, so a test that ran out of time
            // fails here with the final state.
            Assert.True(condition());
        }

        /// <summary>
        /// Lower-case hex, the form the tests pass to FilmCache.IsComplete and FilmCache.WriteInfo.
        /// </summary>
        protected static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    }

    public class CinemaJobTests : VenueTest
    {
        [Fact]
        public void TheHostPlaysAFilmFromTheLibraryInSyncForEveryone_ViewersMaySendOnlyLinks()
        {
            // The playlist gives the premiere a title and lists gone.mp4, which has no file; the
            // entries assert shows gone.mp4 dropped and the folder's a_second.mp4 added after it
            // with underscores shown as spaces.
            File.WriteAllText(Path.Combine(Films, CinemaPlaylist.FileName),
                "[{\"title\": \"Премьера мая\", \"source\": \"b_premiere.mp4\"}, {\"title\": \"Пропавший\", \"source\": \"gone.mp4\"}]");
            Film("b_premiere.mp4", 120f);
            Film("a_second.mp4", 60f);
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;
            Assert.Equal(new[] { "Премьера мая", "a second" }, screen.Entries.Select(e => e.Title));

            // The first toggle, with nothing chosen yet, starts the first entry.
            screen.RequestTogglePlay();
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("b_premiere.mp4", screen.Source);
            Assert.Equal(120f, screen.Length);
            Assert.Equal(Loc.T("cinema.nowplaying", "Премьера мая"), Find("NowPlaying").GetComponent<TextMeshPro>().text);
            Seconds(2f);
            // After two seconds of play the video player's own clock must stay within 0.6 s of the
            // shared expected position.
            Assert.InRange(screen.VideoTime, screen.ExpectedPosition - 0.6, screen.ExpectedPosition + 0.6);

            screen.RequestTogglePlay();
            Frames(1);
            float paused = screen.ExpectedPosition;
            Assert.False(screen.VideoIsPlaying);
            Assert.Equal(Loc.T("cinema.paused"), Label);
            // While paused, a seek moves both the shared position and the player's time by exactly
            // 30 seconds.
            screen.RequestSeekBy(30f);
            Frames(1);
            Assert.Equal(paused + 30f, screen.ExpectedPosition, 2);
            Assert.Equal(paused + 30f, screen.VideoTime, 2);

            // Under a guest's connection, toggle, seek and select are all refused: the asserts one
            // frame later find source, paused state and position unchanged.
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

            // The host steps to the next entry, a_second.mp4, which starts playing.
            screen.RequestStep(1);
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("a_second.mp4", screen.Source);

            // Viewers may submit links; the surrounding spaces are trimmed before the link becomes
            // the source.
            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("  http://127.0.0.1:9/live.mp4 ");
            Frames(1);
            Assert.Equal("http://127.0.0.1:9/live.mp4", screen.Source);
            // The link points at a loopback port the test does not serve, so playback fails.
            Until(() => screen.HasFailed);
            // The failure text is checked three seconds later, so it must still be the label's
            // last line by then.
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
            // A .list file in Library defines the playlist PLvenue as these two ids in this order.
            File.WriteAllLines(Path.Combine(Library, "PLvenue.list"), new[] { "aaaaaaaaaaa", "bbbbbbbbbbb" });
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;

            // The clipboard text is padded with spaces, and the asserts show PasteFromClipboard
            // still playing the video behind it.
            GUIUtility.systemCopyBuffer = " https://youtu.be/dQw4w9WgXcQ ";
            screen.PasteFromClipboard();
            Until(() => screen.DownloadFraction > 0f);
            Assert.True(screen.HasDownload);
            // Trimming the percent sign from the downloading text formatted with an empty value
            // leaves a prefix that matches whatever percentage is shown.
            Assert.StartsWith(Loc.T("cinema.yt.downloading", "").TrimEnd('%'), screen.PreparationStatus);
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("Клип лучший.mp4", screen.Source);
            Assert.Equal("Клип лучший", screen.Title);
            Assert.Equal(string.Empty, screen.PreparationStatus);
            Assert.False(screen.HasDownload);
            // Fetched videos land under the .youtube-session subfolder of Films; exactly one mp4
            // exists there after one video.
            Assert.Single(Directory.GetFiles(Path.Combine(Films, ".youtube-session"), "*.mp4", SearchOption.AllDirectories));

            // A viewer's playlist link is accepted; the status passes through the list-reading
            // text and then the queue text.
            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("https://www.youtube.com/playlist?list=PLvenue");
            Until(() => screen.PreparationStatus == Loc.T("cinema.yt.listreading"));
            // Only the part of the queue text before its colon is compared, since the counts shown
            // change as the queue runs.
            Until(() => screen.PreparationStatus.StartsWith(Loc.T("cinema.yt.queue", 0, 1, 2).Split(':')[0]));
            Until(() => screen.Source == "Второй.mp4");
            Until(() => !screen.HasDownload);
            // Once the queue finishes, the entries hold both list videos alongside the clip
            // fetched earlier.
            Assert.Equal(new[] { "Второй.mp4", "Клип лучший.mp4", "Третий.mp4" }, screen.Entries.Select(e => e.Source).OrderBy(s => s));
        }

        [Fact]
        public void ADedicatedServerFetchesThroughTheCinemaServiceAndViewersGetItsLink()
        {
            byte[] video = Video("dQw4w9WgXcQ", "Клип");
            // The service listens on a free loopback port, serves the videos in Library, writes
            // its results into Served and checks the token it is given.
            using var service = new CinemaService.Service(Port(), "secret", Library, Folder("Served"));
            // With this token set, the server asks the cinema service for videos instead of
            // running yt-dlp itself.
            Environment.SetEnvironmentVariable("COA_CINEMA_TOKEN", "secret");
            // The -coa-dedicated argument: the program starts as a dedicated server and loads the world.
            typeof(DedicatedServer).GetField("_isDedicated", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            Boot(DataPath);
            // Boot loads the world as a dedicated server, which has no player of its own, so the
            // test waits until the screen exists and can be controlled.
            Until(() => ActiveScene == SceneNames.WorldNew && Screen != null && Screen.CanControl);
            CinemaScreen screen = Screen;
            // The config's private service address is pointed at the test service, with a trailing
            // slash added to BaseUrl.
            typeof(CinemaConfig).GetField("_cinemaServerUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(screen.Config, service.BaseUrl + "/");
            NetworkConnection viewer = Manager.ServerManager.AddSimulatedClient();
            Frames(1);

            // The link carries a timestamp parameter; it still resolves to the same video id.
            using (RpcCaller.SpeakFor(viewer)) screen.RequestSubmitLink("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=42s");
            Until(() => screen.PreparationStatus.StartsWith(Loc.T("cinema.yt.downloading", "").TrimEnd('%')));
            Until(() => screen.Source.Length > 0);
            // The source becomes the service's /films/ address rather than a local file name, so
            // every viewer plays the same URL.
            Assert.Equal(service.BaseUrl + "/films/dQw4w9WgXcQ.mp4", screen.Source);
            using var film = new MemoryStream();
            // Downloading that address must give back the exact bytes the library holds.
            new HttpClient().Send(new HttpRequestMessage(HttpMethod.Get, screen.Source)).Content.ReadAsStream().CopyTo(film);
            Assert.Equal(video, film.ToArray());
            Assert.True(screen.IsPlaying);
        }

        [Fact]
        public void AFilmInAnotherFormatIsConvertedToMp4WithFfmpegAndPlayed()
        {
            // The system ffmpeg and ffprobe are linked into Tools under .exe names, the names
            // FilmConverter looks for in this test.
            Tool("ffmpeg.exe", "/usr/bin/ffmpeg");
            Tool("ffprobe.exe", "/usr/bin/ffprobe");
            // Writes a two-second 64×36 MPEG-4 AVI made from the lavfi test source.
            Ffmpeg("-f lavfi -i testsrc=duration=2:size=64x36:rate=10 -c:v mpeg4", Path.Combine(Films, "Old_film.avi"));
            HostWithPlayer();
            CinemaScreen screen = Screen;

            // The host converts the AVI on its own, with no request, and plays the mp4 result.
            Until(() => screen.VideoIsPlaying);
            Assert.Equal("Old_film.mp4", screen.Source);
            Assert.Equal(2f, screen.Length, 1);
            // The AVI is kept beside its converted copy, and no conversion is left pending.
            Assert.Equal(new[] { "Old_film.avi", "Old_film.mp4" }, Directory.GetFiles(Films).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(CinemaPlaylist.PendingConversions());
        }

        [Fact]
        public void AViewerWithoutTheFilmGetsItFromTheHostInChunksVerifiedIntoItsCache()
        {
            // At 300 000 bytes the film spans several chunks.
            byte[] film = Film("Shared.mp4", 90f, 300_000);
            HostWithPlayer();
            Guest(out NetworkConnection viewer);
            CinemaScreen screen = Screen;
            FilmTransfer transfer = screen.GetComponent<FilmTransfer>();
            // This copy plays as a viewer that lacks the file: it always fetches from the host.
            transfer.ForceDownload = true;

            screen.RequestSelect("Shared.mp4", "Общий");
            // A single fetch serves every byte once, so ServedBytes equals the film length when
            // the copy is Ready.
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
                // Requests chunks 0 through the last chunk that starts before the end, that is the
                // film length divided by ChunkSize, rounded up.
                for (int i = 0; i * FilmTransfer.ChunkSize < film.Length; i++) Rpc(transfer, "ServerChunkRpc", "Shared.mp4", i);
                // The viewer then reports its progress as 40, which marks it as still loading.
                Rpc(transfer, "ServerReportRpc", "Shared.mp4", (byte)40);
            }
            screen.RequestTogglePlay();
            Frames(2);
            // ServedBytes doubling shows the host sent every chunk again to the simulated viewer.
            Assert.Equal(2L * film.Length, transfer.ServedBytes);
            Assert.Equal(1, transfer.LoadingViewers("Shared.mp4"));
            // The paused label gains a second line counting the one viewer still loading.
            Assert.Equal(Loc.T("cinema.paused") + "\n" + Loc.T("cinema.viewersloading", 1), Label);
            Assert.Equal(FilmTransferState.Ready, transfer.State);
        }

        [Fact]
        public void ASeatedViewerThrowsATomatoThatSplatsOnTheScreenForEveryone_StandingTooSoonOrTooFarIsRefused()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection viewer);
            var reactions = Find("CinemaGameplay").GetComponent<CinemaReactions>();
            var seats = Find("CinemaSeats").GetComponent<SeatingArea>();
            Vector3 screen = Find("PreparedVideoScreen").transform.position;

            // The guest is not seated yet, so its throw is refused and nothing plays.
            using (RpcCaller.SpeakFor(viewer)) reactions.RequestReact(2, screen);
            Frames(1);
            Assert.Equal(0, reactions.ReactionsPlayed);

            // The guest stands by seat 0, a little above it and one metre behind.
            PlaceAt(guest, Find("CinemaSeat 0").transform.position + new Vector3(0f, 0.65f, -1f));
            using (RpcCaller.SpeakFor(viewer))
            {
                seats.RequestSit(0);
                // Once seated, the throw aimed one metre left of the screen centre is accepted;
                // the second throw in the same frame is refused as too soon, so only one reaction
                // plays.
                reactions.RequestReact(2, screen - Vector3.right);
                reactions.RequestReact(1, screen);
            }
            Frames(1);
            Assert.Equal(viewer.ClientId, seats.OccupantOf(0));
            Assert.Equal(1, reactions.ReactionsPlayed);
            // After 1.2 s the tomato has landed as one splat parented to the screen, one metre
            // left of its centre.
            Seconds(1.2f);
            Assert.Equal(1, reactions.SplatsMade);
            Assert.Equal(1, reactions.LiveSplats);
            Transform splat = Find("TomatoSplat").transform;
            Assert.Equal(Find("PreparedVideoScreen").transform, splat.parent);
            Assert.Equal(screen.x - 1f, splat.position.x, 3);

            // A target 20 m past the screen is too far and is refused, leaving the count at one.
            using (RpcCaller.SpeakFor(viewer)) reactions.RequestReact(0, screen - Vector3.forward * 20f);
            Frames(1);
            Assert.Equal(1, reactions.ReactionsPlayed);

            // The host sits beside him with E and gets up with E onto the floor behind the row, not onto the next seat.
            Transform seat = Find("CinemaSeat 1").transform;
            PlaceAt(host, seat.position + new Vector3(0f, 0.65f, -1f));
            LookAt(host, seat.position);
            Press(UnityEngine.InputSystem.Key.E);
            // Seat 1 now reports occupant 0, the host's client id.
            Assert.Equal(0, seats.OccupantOf(1));
            Press(UnityEngine.InputSystem.Key.E);
            Seconds(0.6f);
            // After standing up, the host's body height is within 0.8 to 1 m, the floor level of a
            // standing player.
            Assert.InRange(host.transform.position.y, 0.8f, 1f);
        }

        [Fact]
        public void TheHallLightsItsSconcesAndAisle_DimsForAFilmAndTheScreenGlowsWithThePicture()
        {
            Film("glow.mp4", 60f);
            NetworkPlayer host = HostWithPlayer();
            CinemaScreen screen = Screen;
            // Two frames let the hall build its lamps before they are counted.
            Frames(2);
            Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            Assert.Equal(2, lights.Count(l => l.name == CinemaSideLights.LampName));
            Assert.Equal(2, lights.Count(l => l.name == "CinemaSeatFill"));
            Assert.Equal(3, lights.Count(l => l.name == CinemaSeatGuide.GuideName));
            Assert.Equal(screen.Config.SideLightColor * screen.Config.SideLightEmission,
                Find("WallSconce_L").GetComponent<Renderer>().sharedMaterial.GetColor("_EmissionColor"));
            Light hallLamp = lights.First(l => l.name == "CinemaInteriorLight"), doorLamp = lights.First(l => l.name == "Light");

            // The host stands inside the hall, four metres back from its centre.
            PlaceAt(host, In("Cinema", 0f, -4f));
            screen.RequestSelect("glow.mp4", "Свет");
            Until(() => screen.VideoIsPlaying);
            Seconds(1.5f);
            // While the film plays, the indoor multiplier drops to the film ambient and the hall
            // lamp dims to 1.2 times the cinema dimming factor, while the door lamp keeps 1.2.
            Assert.Equal(VenueAmbience.HallFilmAmbient, IndoorLighting.Multiplier, 3);
            Assert.Equal(1.2f * VenueAmbience.CinemaDimmedLight, hallLamp.intensity, 3);
            Assert.Equal(1.2f, doorLamp.intensity, 3);

            // The decoded frame (the stand-in decodes nothing): a red picture on the screen.
            var red = new Texture2D(8, 8);
            red.SetPixels(Enumerable.Repeat(Color.red, 64).ToArray());
            // The red texture is copied into the screen's render texture, standing in for a
            // decoded frame.
            Graphics.Blit(red, (RenderTexture)screen.ScreenTexture);
            var ambilight = screen.GetComponent<CinemaAmbilight>();
            Seconds(1f);
            // A second later the ambilight glows with the picture's red.
            Assert.True(ambilight.IsGlowing);
            Color glow = Find("AmbilightLight").GetComponent<Light>().color;
            Assert.True(glow.r > 0.9f && glow.g < 0.1f && glow.b < 0.1f);

            // Turning ambilight off and lights-off on stops the glow and, two seconds later,
            // leaves the dark-hall ambient with the hall lamp at zero.
            SettingsService.CurrentOrNull().CinemaAmbilight = false;
            SettingsService.CurrentOrNull().CinemaLightsOff = true;
            Seconds(2f);
            Assert.False(ambilight.IsGlowing);
            Assert.Equal(screen.Config.DarkHallAmbient, IndoorLighting.Multiplier, 3);
            Assert.Equal(0f, hallLamp.intensity);
        }

        [Fact]
        public void ThePlayingCinemaIsAnnouncedAsAPlaceAndTunedInAsARadioStation()
        {
            Film("news.mp4", 60f);
            HostWithPlayer();
            CinemaScreen screen = Screen;
            Assert.Equal(Loc.T("place.idle", Loc.T("place.cinema")), PlaceStatusRegistry.Describe(screen));
            // With no film chosen the cinema is described as idle; the radio stations come as
            // cinema, then stadium.
            Assert.Equal(new[] { "cinema", "stadium" }, RadioStations.Available().Select(s => s.RadioKey));

            screen.RequestSelect("news.mp4", "Новости");
            Frames(1);
            Assert.True(screen.IsActive);
            Assert.Equal(Loc.T("place.active", Loc.T("place.cinema"), "Новости"), PlaceStatusRegistry.Describe(screen));
            IRadioStation station = RadioStations.Available()[0];
            // Listening from a cabin drops the screen's spatial blend to 0 at once; after
            // stopping, the blend is back at 1 within a second.
            station.SetCabinListening(true);
            Assert.Equal(0f, screen.SpatialBlend);
            station.SetCabinListening(false);
            Seconds(1f);
            Assert.Equal(1f, screen.SpatialBlend);
        }

        static void Ffmpeg(string arguments, string output)
        {
            using Process ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-y -v error " + arguments + " \"" + output + "\"") { RedirectStandardError = true });
            ffmpeg.WaitForExit();
            Assert.True(ffmpeg.ExitCode == 0, ffmpeg.StandardError.ReadToEnd());
        }

        internal static int Port()
        {
            // Binding port 0 lets the operating system pick a free loopback port; the listener is
            // stopped so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

namespace MineRex.Tests
{
    public class CinemaRuleTests : VenueTest
    {
        /// <summary>
        /// Looked up on each access from the current screen, because each test hosts its own world.
        /// </summary>
        static FilmTransfer Transfer => Screen.GetComponent<FilmTransfer>();

        [Fact]
        public void AFilmLeftMidwayResumesWhereItStopped_TheTailIsNotKept()
        {
            Film("long.mp4", 600f);
            Film("other.mp4", 60f);
            HostWithPlayer();
            CinemaScreen screen = Screen;
            screen.RequestSelect("long.mp4", "Долгий");
            // A film's length is known only once its header is read on another thread, so the test
            // waits for it before seeking.
            Until(() => screen.Length > 0f);
            // Seeking by the difference from the current position lands at exactly 200 s.
            screen.RequestSeekBy(200f - screen.ExpectedPosition);
            // Switching to another film records the position left behind.
            screen.RequestSelect("other.mp4", "Другой");
            Frames(1);

            screen.RequestSelect("long.mp4", "Долгий");
            Frames(1);
            Assert.Equal(200f, screen.ExpectedPosition, 1);
            // Returning resumes at 200 s, shown as 3:20, and the resume file holds that position
            // under the film's name.
            Assert.EndsWith(Loc.T("cinema.resume", "3:20"), Label);
            Assert.Contains("\"long.mp4\": 200", File.ReadAllText(CinemaResume.PathOverride));

            Until(() => screen.Length > 0f);
            // 590 s of 600 is in the film's tail, so that position is not kept and the next
            // selection starts near zero.
            screen.RequestSeekBy(590f - screen.ExpectedPosition);
            screen.RequestSelect("other.mp4", "Другой");
            Frames(1);
            screen.RequestSelect("long.mp4", "Долгий");
            Frames(1);
            Assert.True(screen.ExpectedPosition < 1f);
        }

        [Fact]
        public void AtTheEndTheNextFilmStartsByItself_TheLastOneStaysAtItsEnd()
        {
            Film("a.mp4", 1f);
            Film("b.mp4", 1f);
            HostWithPlayer();
            CinemaScreen screen = Screen;
            // The auto-advance delay is shortened so two one-second films run through within the
            // test's waits.
            screen.AutoNextDelayForTests = 0.5f;
            screen.RequestSelect("a.mp4", "А");
            Until(() => screen.Length > 0f);
            Seconds(2.5f);
            // After the first film ends and the delay passes, the next film starts by itself.
            Assert.Equal("b.mp4", screen.Source);
            Until(() => screen.Length > 0f);
            Seconds(3f);
            Assert.Equal("b.mp4", screen.Source);
            Assert.False(screen.IsPlaying);
            // b.mp4 is the last entry, so it stays paused at its end of 1 s.
            Assert.Equal(1f, screen.ExpectedPosition);
        }

        [Fact]
        public void APlayerThatDriftsPastTheLimitIsSeekedBackToTheSharedTime()
        {
            Film("drift.mp4", 60f);
            HostWithPlayer();
            CinemaScreen screen = Screen;
            screen.RequestSelect("drift.mp4", "Дрейф");
            Until(() => screen.VideoIsPlaying);
            Seconds(2f);
            var video = screen.GetComponent<UnityEngine.Video.VideoPlayer>();

            // A 0.3 s drift is tolerated: a frame later the player is still 0.2 to 0.31 s ahead of
            // the shared time.
            video.time += 0.3;
            Frames(1);
            Assert.InRange(video.time - screen.ExpectedPosition, 0.2, 0.31);
            // A 3 s drift is past the limit and is seeked back to the shared time within one
            // frame.
            video.time += 3.0;
            Frames(1);
            Assert.Equal(screen.ExpectedPosition, video.time, 2);
        }

        [Fact]
        public void TheLibraryListsThePlaylistThenTheFolder_SkippingMissingFilesAndUnsafeNames()
        {
            // Playlist entries: a web link kept as is, a blank title that falls back to the file
            // name, a path leaving the folder, and a missing file.
            File.WriteAllText(Path.Combine(Films, CinemaPlaylist.FileName),
                "[{\"title\": \"С сайта\", \"source\": \"https://films.example/a.mp4\"}, {\"title\": \" \", \"source\": \"z.mp4\"},"
                + " {\"title\": \"Чужой\", \"source\": \"../secret.mp4\"}, {\"title\": \"Пропал\", \"source\": \"gone.mp4\"}]");
            Film("z.mp4", 10f);
            // The folder adds c.MOV (extension matched regardless of case) and a name in
            // full-width letters; notes.txt is not a film.
            Film("c.MOV", 10f);
            Film("ＦＭＡ_01.mp4", 10f);
            File.WriteAllText(Path.Combine(Films, "notes.txt"), "-");

            // Playlist entries come first, then folder files; z.mp4 is listed once, full-width
            // letters become plain ASCII, and underscores become spaces.
            Assert.Equal(new[] { ("С сайта", "https://films.example/a.mp4"), ("z.mp4", "z.mp4"), ("c", "c.MOV"), ("FMA 01", "ＦＭＡ_01.mp4") },
                CinemaPlaylist.Load().Select(e => (e.Title, e.Source)));
        }

        [Fact]
        public void LinksToAVideoAListOrAVideoInAListAreRecognised_OthersAreNot()
        {
            // The watch, short-link and shorts forms all yield the same id despite extra query
            // parameters.
            foreach (string link in new[] { "https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=1", "youtu.be/dQw4w9WgXcQ?si=x", "https://m.youtube.com/shorts/dQw4w9WgXcQ" })
            {
                Assert.True(YouTubeLink.TryParse(link, out string id), link);
                Assert.Equal("dQw4w9WgXcQ", id);
            }
            // A watch link carrying list and index yields video, list and position together.
            Assert.True(YouTubeLink.TryParseInPlaylist("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=PLx1&index=3", out string video, out string list, out int index));
            Assert.Equal(("dQw4w9WgXcQ", "PLx1", 3), (video, list, index));
            // A pure playlist link is not a video inside a list, but it is recognised as a
            // playlist.
            Assert.False(YouTubeLink.TryParseInPlaylist("https://www.youtube.com/playlist?list=PLx1", out _, out _, out _));
            Assert.True(YouTubeLink.TryParsePlaylist("https://www.youtube.com/playlist?list=PLx1", out list));
            // Links from another host and ids of the wrong length are rejected.
            Assert.False(YouTubeLink.TryParse("https://vimeo.com/watch?v=dQw4w9WgXcQ", out _));
            Assert.False(YouTubeLink.TryParse("https://www.youtube.com/watch?v=short", out _));

            // The second argument is the maximum length: an http link passes; a file URL, a
            // relative path and an over-long link do not.
            Assert.True(CinemaScreen.IsRecognizedLink("https://films.example/film.mp4", 1000));
            Assert.False(CinemaScreen.IsRecognizedLink("file:///etc/passwd", 1000));
            Assert.False(CinemaScreen.IsRecognizedLink("../film.mp4", 1000));
            Assert.False(CinemaScreen.IsRecognizedLink("https://films.example/" + new string('a', 1000), 1000));
        }

        [Fact]
        public void WithoutYtDlpALinkShowsTheMissingToolHint_ABusyOrFailedFetchSaysSo()
        {
            HostWithPlayer();
            CinemaScreen screen = Screen;
            // With no yt-dlp in Tools, a request shows the missing-tool hint.
            screen.RequestYouTube("dQw4w9WgXcQ");
            Frames(1);
            Assert.EndsWith(Loc.T("cinema.yt.notool"), Label);

            YtDlp();
            Video("dQw4w9WgXcQ", "Клип");
            screen.RequestYouTube("dQw4w9WgXcQ");
            // A second request while the first is running shows the busy text, and the first still
            // finishes.
            screen.RequestYouTube("aaaaaaaaaaa");
            Frames(1);
            Assert.EndsWith(Loc.T("cinema.yt.busy"), Label);
            Until(() => screen.Source == "Клип.mp4");

            screen.RequestYouTube("zzzzzzzzzzz");
            // An unknown id fails with yt-dlp's own error text, and the film already playing
            // stays.
            Until(() => Label.EndsWith(Loc.T("cinema.yt.failed", "ERROR: [youtube] zzzzzzzzzzz: Video unavailable")));
            Assert.Equal("Клип.mp4", screen.Source);
        }

        [Fact]
        public void AVideoLinkInsideAListQueuesFromThatVideo_AMissingListFallsBackToTheVideo()
        {
            YtDlp();
            Video("aaaaaaaaaaa", "A");
            Video("bbbbbbbbbbb", "B");
            Video("ccccccccccc", "C");
            File.WriteAllLines(Path.Combine(Library, "PLthree.list"), new[] { "aaaaaaaaaaa", "bbbbbbbbbbb", "ccccccccccc" });
            HostWithPlayer();
            CinemaScreen screen = Screen;

            // A video inside a list queues from that video on: B and C are fetched, not A.
            screen.RequestSubmitLink("https://www.youtube.com/watch?v=bbbbbbbbbbb&list=PLthree&index=2");
            Until(() => screen.Source == "B.mp4");
            Until(() => !screen.HasDownload);
            Assert.Equal(new[] { "B.mp4", "C.mp4" }, screen.Entries.Select(e => e.Source).OrderBy(s => s));

            // When the list does not exist, the video itself is still fetched and played.
            screen.RequestSubmitLink("https://www.youtube.com/watch?v=aaaaaaaaaaa&list=PLgone");
            Until(() => screen.Source == "A.mp4");
        }

        [Fact]
        public void WithoutFfmpegTheHostIsTold_ABrokenFileFailsOnceAndIsNotTriedAgain()
        {
            // The mkv is there before any ffmpeg exists, so the host is told the tool is missing.
            File.WriteAllBytes(Path.Combine(Films, "first.mkv"), new byte[2000]);
            HostWithPlayer();
            Frames(1);
            Assert.EndsWith(Loc.T("cinema.convert.notool"), Label);

            Tool("ffmpeg.exe", "/usr/bin/ffmpeg");
            // A second mkv of zero bytes arrives after ffmpeg is linked and cannot be converted.
            File.WriteAllBytes(Path.Combine(Films, "torn.mkv"), new byte[2000]);
            Seconds(5f);
            Until(() => Label.Contains(Loc.T("cinema.convert.failed", "").TrimEnd()));
            // Eleven more seconds pass and the log still holds one conversion line for torn.mkv
            // and none for first.mkv, so neither file is tried again.
            Seconds(11f);
            Assert.Single(Log, l => l.StartsWith("[Cinema] Конвертация torn.mkv"));
            Assert.DoesNotContain(Log, l => l.StartsWith("[Cinema] Конвертация first.mkv"));
            // A failed conversion leaves no mp4 or partial output beside the sources.
            Assert.Equal(new[] { "first.mkv", "torn.mkv" }, Directory.GetFiles(Films).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FfmpegGetsTheVideoCopiedWhenItIsH264AndReencodedOtherwise()
        {
            // With true the video stream is copied, audio is re-encoded to AAC and faststart is
            // set for playback while loading.
            Assert.Equal("-y -hide_banner -nostdin -i \"in.ts\" -c:v copy -c:a aac -b:a 192k -movflags +faststart -f mp4 \"out.mp4.part\"",
                FilmConverter.BuildArguments("in.ts", "out.mp4.part", true));
            // With false the video is re-encoded with libx264; quotes inside the input name are
            // stripped before the name is quoted.
            Assert.Contains("-i \"my film.avi\" -c:v libx264 -preset veryfast -crf 22 -pix_fmt yuv420p -c:a aac",
                FilmConverter.BuildArguments("my \"film\".avi", "out", false));
            Assert.True(FilmConverter.TryParseDuration("  Duration: 01:02:03.50, start: 0", out double duration));
            // 01:02:03.50 is 3600 + 120 + 3 + 0.5 = 3723.5 seconds.
            Assert.Equal(3723.5, duration);
            // A name with no usable characters falls back to film.mp4.
            Assert.Equal("film.mp4", FilmConverter.TargetName("..?.mkv"));
        }

        [Fact]
        public void AnInterruptedDownloadResumesFromItsCache_ACorruptOneIsDroppedAndFetchedWhole()
        {
            const int Chunk = FilmTransfer.ChunkSize;
            byte[] film = Film("Resume.mp4", 60f, 400_000);
            byte[] torn = Film("Torn.mp4", 60f, 300_000);
            Directory.CreateDirectory(FilmCache.Root);
            // The Resume cache file holds the first three chunks followed by zeros, and its info
            // records three chunks received with the real hash.
            File.WriteAllBytes(FilmCache.PathFor("Resume.mp4"), film.Take(3 * Chunk).Concat(new byte[film.Length - 3 * Chunk]).ToArray());
            FilmCache.WriteInfo("Resume.mp4", film.Length, Sha256(film), complete: false, received: 3 * Chunk);
            // The Torn cache file is all zeros while its info claims two chunks received, so the
            // finished file cannot match the recorded hash.
            File.WriteAllBytes(FilmCache.PathFor("Torn.mp4"), new byte[torn.Length]);
            FilmCache.WriteInfo("Torn.mp4", torn.Length, Sha256(torn), complete: false, received: 2 * Chunk);
            HostWithPlayer();
            CinemaScreen screen = Screen;
            Transfer.ForceDownload = true;

            screen.RequestSelect("Resume.mp4", "Продолжение");
            Until(() => Transfer.State == FilmTransferState.Ready);
            // Only the bytes after the first three chunks are served, and the cached file ends up
            // identical to the film.
            Assert.Equal(film.Length - 3 * Chunk, Transfer.ServedBytes);
            Assert.Equal(film, File.ReadAllBytes(FilmCache.PathFor("Resume.mp4")));

            screen.RequestSelect("Torn.mp4", "Рваный");
            Until(() => Transfer.State == FilmTransferState.Failed);
            Frames(1);
            // The corrupt copy is deleted and the label names the hash failure and the film.
            Assert.False(File.Exists(FilmCache.PathFor("Torn.mp4")));
            Assert.EndsWith(Loc.T("cinema.downloadfailed", "хеш не совпал — файл повреждён, скачай заново") + "\nTorn.mp4", Label);

            // Choosing another film and then returning starts the torn film again, and this time
            // it is fetched whole.
            screen.RequestSelect("Resume.mp4", "Продолжение");
            Frames(1);
            screen.RequestSelect("Torn.mp4", "Рваный");
            Until(() => Transfer.Name == "Torn.mp4" && Transfer.State == FilmTransferState.Ready);
            Assert.Equal(torn, File.ReadAllBytes(FilmCache.PathFor("Torn.mp4")));
        }

        [Fact]
        public void TheHostServesFilmsFetchedForThisSession_AndSaysSoWhenItHasNoSuchFilm()
        {
            YtDlp();
            byte[] video = Video("dQw4w9WgXcQ", "Сеанс");
            HostWithPlayer();
            CinemaScreen screen = Screen;
            Transfer.ForceDownload = true;

            // The host has no such file, so the fetch fails and the label says so.
            screen.RequestSelect("ghost.mp4", "Призрак");
            Until(() => Transfer.State == FilmTransferState.Failed);
            Frames(1);
            Assert.EndsWith(Loc.T("cinema.downloadfailed", "у хоста нет такого файла") + "\nghost.mp4", Label);

            screen.RequestYouTube("dQw4w9WgXcQ");
            // A film the host fetched during this session is served to a downloading viewer just
            // like a library film.
            Until(() => screen.Source == "Сеанс.mp4" && Transfer.State == FilmTransferState.Ready);
            Assert.Equal(video, File.ReadAllBytes(FilmCache.PathFor("Сеанс.mp4")));
        }

        [Fact]
        public void TheCacheDropsTheOldestFinishedFilmsToFitItsLimit_NeverTheKeptOrAnUnfinishedOne()
        {
            Directory.CreateDirectory(FilmCache.Root);
            var age = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach ((string name, int size, bool complete) in new[] { ("keep.mp4", 1000, true), ("old.mp4", 1000, true), ("mid.mp4", 1000, true), ("new.mp4", 1000, true), ("part.mp4", 5000, false) })
            {
                File.WriteAllBytes(FilmCache.PathFor(name), new byte[size]);
                // Each file is written one minute later than the one before, so keep.mp4 is the
                // oldest and part.mp4 the newest.
                File.SetLastWriteTimeUtc(FilmCache.PathFor(name), age = age.AddMinutes(1));
                FilmCache.WriteInfo(name, size, "00", complete);
            }

            // Trimming to 2000 bytes while exempting keep.mp4 removes only old.mp4 with its .info
            // file; the unfinished part.mp4 stays although it is the largest.
            FilmCache.Trim(2000, "keep.mp4");

            Assert.Equal(new[] { "keep.mp4", "mid.mp4", "new.mp4", "part.mp4" },
                Directory.GetFiles(FilmCache.Root, "*.mp4").Select(Path.GetFileName).OrderBy(n => n));
            Assert.False(File.Exists(FilmCache.PathFor("old.mp4") + ".info"));
        }

        [Fact]
        public void TheCinemaServiceRefusesAWrongTokenAndAnUnknownVideo()
        {
            Video("dQw4w9WgXcQ", "Клип");
            int port = CinemaJobTests.Port();
            using var service = new CinemaService.Service(port, "secret", Library, Folder("Served"));

            // An address with spaces and no scheme is still accepted by Start; the wrong token is
            // answered with 401.
            var wrong = new CinemaServerFetch(" 127.0.0.1:" + port + "/ ", "guess");
            Assert.True(wrong.Start("dQw4w9WgXcQ", Films));
            Until(() => wrong.State != FetchState.Running);
            Assert.Equal(FetchState.Failed, wrong.State);
            Assert.StartsWith("кино-сервис ответил 401", wrong.Error);

            var unknown = new CinemaServerFetch(service.BaseUrl, "secret");
            Assert.True(unknown.Start("zzzzzzzzzzz", Films));
            Until(() => unknown.State != FetchState.Running);
            // For an unknown video the error is the service's message for that id.
            Assert.Equal("zzzzzzzzzzz: Video unavailable", unknown.Error);

            // A blank address makes Start refuse at once.
            Assert.False(new CinemaServerFetch(" ", "secret").Start("dQw4w9WgXcQ", Films));
        }
    }
}
