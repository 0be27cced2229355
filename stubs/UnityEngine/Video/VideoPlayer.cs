// Stand-in for UnityEngine.Video's VideoPlayer: a holder of what the game sets and reads; nothing
// is decoded, drawn or heard. Prepare reads the film's MP4 header (a file path, file:// or
// http(s):// address) off the main thread for its length and picture size and reports
// prepareCompleted, or errorReceived when it can't be read, on a later frame. The playback time
// runs with the unscaled clock while playing; reaching the end stops and raises loopPointReached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        static readonly HttpClient Http = new();

        Task<(double length, uint width, uint height)> _reading;
        string _opened;
        bool _playWhenPrepared;
        double _time;
        float _startedAt = -1f;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        /// <summary>
        /// source is never read: Prepare always opens url and there is no clip to play, unlike
        /// Unity, where VideoClip plays the assigned clip.
        /// </summary>
        public VideoSource source { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitInside;
        public bool isPrepared { get; private set; }
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        /// <summary>
        /// Fixed at 1:1 once prepared, whereas Unity reports the film's own pixel aspect ratio.
        /// </summary>
        public uint pixelAspectRatioNumerator => isPrepared ? 1u : 0u;
        public uint pixelAspectRatioDenominator => isPrepared ? 1u : 0u;
        public bool isPlaying => _startedAt >= 0f;

        public double time
        {
            get => isPlaying ? Math.Min(length, _time + (Time.unscaledTime - _startedAt)) : _time;
            set
            {
                _time = Math.Max(0d, value);
                if (isPlaying) _startedAt = Time.unscaledTime;
            }
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        /// <summary>Opens the url; one already open or opening stays as it is.</summary>
        public void Prepare()
        {
            if (url == _opened && (_reading != null || isPrepared)) return;
            string address = _opened = url;
            isPrepared = false;
            _reading = Task.Run(() => ReadHeader(address));
        }

        public void Play()
        {
            if (!isPrepared)
            {
                _playWhenPrepared = true;
                Prepare();
                return;
            }
            if (!isPlaying) _startedAt = Time.unscaledTime;
        }

        public void Pause()
        {
            _playWhenPrepared = false;
            if (!isPlaying) return;
            _time = time;
            _startedAt = -1f;
        }

        public void Stop()
        {
            _reading = null;
            _playWhenPrepared = false;
            isPrepared = false;
            _startedAt = -1f;
            _time = 0d;
        }

        void Update()
        {
            if (_reading != null && _reading.IsCompleted)
            {
                Task<(double length, uint width, uint height)> done = _reading;
                _reading = null;
                if (done.IsFaulted)
                {
                    errorReceived?.Invoke(this, "Can't read the video: " + done.Exception.GetBaseException().Message);
                    return;
                }
                (length, width, height) = done.Result;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared) Play();
            }
            if (isPlaying && time >= length)
            {
                _time = isLooping ? 0d : length;
                _startedAt = isLooping ? Time.unscaledTime : -1f;
                loopPointReached?.Invoke(this);
            }
        }

        /// <summary>Length (mvhd) and picture size (the first track's tkhd with one) of an MP4.</summary>
        static (double, uint, uint) ReadHeader(string address)
        {
            // Only MP4 headers are read, so other containers Unity plays, such as WebM, end in
            // errorReceived.
            Stream stream = Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https")
                ? new MemoryStream(Http.GetByteArrayAsync(uri).GetAwaiter().GetResult())
                : File.OpenRead(uri != null && uri.IsFile ? uri.LocalPath : address);
            using (var reader = new BinaryReader(stream))
            {
                double length = -1d;
                uint width = 0, height = 0;
                foreach ((string type, long start, long end) moov in Boxes(reader, 0, stream.Length))
                {
                    if (moov.type != "moov") continue;
                    foreach ((string type, long start, long end) box in Boxes(reader, moov.start, moov.end))
                    {
                        if (box.type == "mvhd")
                        {
                            stream.Position = box.start;
                            bool wide = reader.ReadByte() == 1;
                            stream.Position = box.start + (wide ? 20 : 12);
                            long scale = Big(reader, 4);
                            length = scale > 0 ? Big(reader, wide ? 8 : 4) / (double)scale : 0d;
                        }
                        else if (box.type == "trak" && width == 0)
                            foreach ((string type, long start, long end) tkhd in Boxes(reader, box.start, box.end))
                            {
                                if (tkhd.type != "tkhd") continue;
                                stream.Position = tkhd.start;
                                bool wide = reader.ReadByte() == 1;
                                // Width and height (16.16 fixed point) close the box.
                                stream.Position = tkhd.start + (wide ? 88 : 76);
                                width = (uint)(Big(reader, 4) >> 16);
                                height = (uint)(Big(reader, 4) >> 16);
                            }
                    }
                }
                if (length < 0d) throw new InvalidDataException("no MP4 movie header");
                return (length, width, height);
            }
        }

        static IEnumerable<(string type, long start, long end)> Boxes(BinaryReader reader, long from, long to)
        {
            for (long at = from; at + 8 <= to;)
            {
                reader.BaseStream.Position = at;
                long size = Big(reader, 4), header = 8;
                string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (size == 1) { size = Big(reader, 8); header = 16; }
                else if (size == 0) size = to - at;
                if (size < header || at + size > to) yield break;
                yield return (type, at + header, at + size);
                at += size;
            }
        }

        static long Big(BinaryReader reader, int bytes)
        {
            long value = 0;
            foreach (byte b in reader.ReadBytes(bytes)) value = value << 8 | b;
            return value;
        }
    }
}
