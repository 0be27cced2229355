using System;
using System.Collections.Generic;
using System.IO;
using MineRex.Cinema;
using MineRex.Core;

namespace MineRex.Stadium
{
    /// <summary>
    /// The songs of <c>StreamingAssets/Music</c> as a player list: one name, one file.
    /// </summary>
    public readonly struct MusicTrack
    {
        public MusicTrack(string title, string file)
        {
            Title = title;
            File = file;
        }

        public string Title { get; }
        public string File { get; }
    }

    /// <summary>
    /// Reads the music folder into a playlist, alphabetically.
    /// </summary>
    public static class MusicPlaylist
    {
        private static readonly string[] Extensions = { ".mp3", ".ogg", ".wav" };

        /// <summary>
        /// The folder the songs are listed from.
        /// </summary>
        public static string Folder { get; set; } = Path.Combine(StreamingAssets.EffectiveRoot, "Music");

        public static List<MusicTrack> Load()
        {
            List<MusicTrack> tracks = new List<MusicTrack>();
            if (!Directory.Exists(Folder))
                return tracks;

            string[] found = Directory.GetFiles(Folder);
            // Sorting ignores case so the order stays the same across file systems.
            Array.Sort(found, StringComparer.OrdinalIgnoreCase);
            foreach (string path in found)
            {
                string fileName = Path.GetFileName(path);
                // The extension is compared in lower case, so "SONG.MP3" is listed as well.
                if (Array.IndexOf(Extensions, Path.GetExtension(fileName).ToLowerInvariant()) < 0)
                    continue;
                tracks.Add(new MusicTrack(CinemaPlaylist.TitleFromFile(fileName), fileName));
            }
            return tracks;
        }

        /// <summary>
        /// Whether <paramref name="file"/> is a name <see cref="Resolve"/> would hand back.
        /// The pick arrives over the wire as a bare name; without this check a hostile client could
        /// name anything on the server's disk, and the stadium would try to play it.
        /// </summary>
        public static bool IsValidName(string file)
        {
            // The 200-character cap matches the limit passed to IsValidSource below.
            if (string.IsNullOrWhiteSpace(file) || file.Length > 200)
                return false;
            // Links are refused because only files inside Folder may be picked.
            if (CinemaPlaylist.IsLink(file))
                return false;

            string extension = Path.GetExtension(file).ToLowerInvariant();
            return Array.IndexOf(Extensions, extension) >= 0 && CinemaPlaylist.IsValidSource(file, 200);
        }

        /// <summary>
        /// The file a pick refers to. <c>null</c> when the name is one <see cref="IsValidName"/>
        /// would refuse, or when the file is not there.
        /// </summary>
        public static string Resolve(string file)
        {
            if (!IsValidName(file)) return null;
            string path = Path.Combine(Folder, file);
            // The name is validated before it is combined with Folder, so only a name that passed
            // the check reaches the disk.
            return File.Exists(path) ? path : null;
        }
    }
}
