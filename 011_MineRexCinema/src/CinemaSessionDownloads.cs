/*
 * Gives each download session its own uniquely named folder under the library's session directory,
 * and keeps all open sessions in one static list that Files and Resolve search. CloseAfter takes
 * the session off that list first, so its files stop being found at once. It then deletes the
 * folder: right away if the writer task is done, otherwise once that task ends, retrying while the
 * folder is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace MineRex.Cinema
{
    public sealed class CinemaSessionDownloads
    {
        /// <summary>
        /// Open sessions in creation order, so Resolve returns the earliest session's file when two
        /// folders hold the same name.
        /// </summary>
        private static readonly List<CinemaSessionDownloads> Active = new();
        private bool _closed;

        public string Folder { get; }

        public CinemaSessionDownloads(string library)
        {
            // The N format gives 32 hex digits with no dashes. GetFullPath makes Folder absolute,
            // which TryClean needs when it reads the parent folder's name.
            Folder = Path.GetFullPath(Path.Combine(library, ".youtube-session", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Folder);
            Active.Add(this);
        }

        // Lists the .mp4 files in the folder of every active session.
        public static IEnumerable<string> Files()
        {
            foreach (var session in Active)
                if (Directory.Exists(session.Folder))
                    foreach (var file in Directory.GetFiles(session.Folder, "*.mp4"))
                        yield return file;
        }

        public static string Resolve(string name)
        {
            if (Path.GetFileName(name) != name) return null;          // basename only, no traversal
            foreach (var session in Active)
            {
                var candidate = Path.Combine(session.Folder, name);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        // Removes the session folder once the writer has finished; a locked folder
        // is retried for a while.
        public Task CloseAfter(Task writer)
        {
            if (_closed) return Task.CompletedTask;
            _closed = true;
            Active.Remove(this);
            // A null writer counts as finished. If the immediate delete fails, the retrying path
            // takes over.
            if ((writer == null || writer.IsCompleted) && TryClean()) return Task.CompletedTask;
            return CleanAfterWriter(writer ?? Task.CompletedTask);
        }

        private async Task CleanAfterWriter(Task writer)
        {
            try { await writer.ConfigureAwait(false); }
            catch (Exception) { }
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (TryClean()) return;
                await Task.Delay(250).ConfigureAwait(false);
            }
            Debug.LogWarning("[Cinema] Не удалось очистить временный сеанс: " + Folder);
        }

        private bool TryClean()
        {
            // Deletes only when the parent folder is the session directory; otherwise it reports
            // success without touching anything.
            if (Path.GetFileName(Path.GetDirectoryName(Folder)) != ".youtube-session") return true;
            try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
