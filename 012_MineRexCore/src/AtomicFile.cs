/*
 * Writes a text file through a ".tmp" sibling and keeps the previous content as a ".bak" file.
 * Reads fall back to that backup when the main file is missing, unreadable or rejected by a caller
 * check.
 */
using System;
using System.IO;

namespace MineRex.Core
{
    public static class AtomicFile
    {
        public static void WriteAllText(string path, string text)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, text);
            try
            {
                if (File.Exists(path))
                    File.Replace(tempPath, path, path + ".bak", true);
                else
                    File.Move(tempPath, path);
            }
            catch
            {
                // If Replace or Move throws, this path copies the target to .bak, deletes it and
                // moves the temp file in; if that also fails, the temp file is removed and the
                // error rethrown.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Copy(path, path + ".bak", true);
                        File.Delete(path);
                    }
                    File.Move(tempPath, path);
                }
                catch
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                    throw;
                }
            }
        }

        public static string ReadAllTextWithBackup(string path, Func<string, bool> isUsable)
        {
            string primary = TryRead(path);
            // A null isUsable accepts any readable text; a main file the check rejects makes the
            // .bak content the result, or null if that fails too.
            if (primary != null && (isUsable == null || isUsable(primary)))
                return primary;

            string backup = TryRead(path + ".bak");
            return backup != null && (isUsable == null || isUsable(backup))
                ? backup
                : null;
        }

        private static string TryRead(string path)
        {
            try
            {
                // Any read error, like a missing file, becomes null, so callers check one case.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
