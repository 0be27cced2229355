/*
 * Turns a pack folder into one byte array for network transfer and turns such an array back into
 * files on disk, while PackHash gives sender and receiver the same digest. Pack writes a magic
 * string, a file count, then name, length and bytes for each name from FilesOf (manifest.json plus
 * the listed files, sorted). Read parses that layout with limits on size, count and names. Unpack
 * then checks the embedded manifest, id, file set and hash before replacing the target folder.
 * Both hash overloads feed names in ordinal order through the same Append format, so a pack hashed
 * from disk matches the same pack hashed from received bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MineRex.Data
{
    /// <summary>
    /// Пак, упакованный для пересылки по сети: заголовок COAPACK1, число файлов, потом «имя, длина, байты».
    /// Имена файлов — как в списке манифеста, с прямыми слэшами.
    /// </summary>
    public static class PackBundle
    {
        /// <summary>
        /// BinaryWriter writes it with a length prefix, and Read compares the first ReadString
        /// result with it.
        /// </summary>
        private const string Magic = "COAPACK1";

        /// <summary>Сумма длин файлов пака на диске; -1 если чего-то не хватает.</summary>
        public static long SizeOf(string folder, PackManifest manifest)
        {
            // The sum covers manifest.json too, since FilesOf always includes it.
            long size = 0;
            foreach (string file in PackHash.FilesOf(manifest))
            {
                string path = Path.Combine(folder, file);
                // Returns -1 at the first missing file, before adding any more lengths.
                if (!File.Exists(path)) return -1;
                size += new FileInfo(path).Length;
            }
            return size;
        }

        /// <summary>null если пак не помещается в <paramref name="maxBytes"/> или файлов не хватает.</summary>
        public static byte[] Pack(string folder, PackManifest manifest, long maxBytes, out string error)
        {
            error = null;
            // Size comes from file metadata, so a missing or oversized pack is refused before any
            // file is read into memory.
            long size = SizeOf(folder, manifest);
            if (size < 0)
            {
                error = $"пак «{manifest.Id}»: не хватает файлов";
                return null;
            }
            if (size > maxBytes)
            {
                // Integer division into KB: 20000 bytes shows as 19 KB.
                error = $"пак «{manifest.Id}» — {size / 1024} КБ, по сети пересылаем до {maxBytes / 1024} КБ";
                return null;
            }

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The same sorted, de-duplicated, slash-normalised list the hash uses, so the
                // receiver gets exactly the names it will hash.
                List<string> files = PackHash.FilesOf(manifest);
                // Write(string) emits a 7-bit encoded byte length followed by UTF-8 bytes;
                // ReadString in Read reverses it.
                writer.Write(Magic);
                writer.Write(files.Count);
                foreach (string file in files)
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(folder, file));
                    writer.Write(file);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                // Pushes any buffered bytes into the MemoryStream before ToArray copies its
                // contents.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Имя файла -> байты. null и <paramref name="error"/> если пакет испорчен.</summary>
        public static Dictionary<string, byte[]> Read(byte[] data, long maxBytes, out string error)
        {
            error = null;
            // maxBytes limits file contents only; the extra 64 KB leaves room for the magic, names
            // and length fields.
            if (data == null || data.Length == 0 || data.Length > maxBytes + 64 * 1024)
            {
                error = "пустой или слишком большой пакет";
                return null;
            }

            // Ordinal keys give exact-name lookup, matching how FilesOf and the hash compare
            // names.
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    if (reader.ReadString() != Magic) { error = "это не пак"; return null; }
                    int count = reader.ReadInt32();
                    // Counts outside 1 to 4096 are refused before any entry is read.
                    if (count <= 0 || count > 4096) { error = $"странное число файлов: {count}"; return null; }

                    long total = 0;
                    for (int i = 0; i < count; i++)
                    {
                        // Backslashes become forward slashes so names match the form FilesOf
                        // produces.
                        string name = reader.ReadString().Replace('\\', '/');
                        int length = reader.ReadInt32();
                        // The running total is checked before ReadBytes, so declared lengths
                        // beyond the budget are refused without allocating; repeated names are
                        // refused in the same condition.
                        total += length;
                        if (!PackManifest.IsInsidePack(name) || length < 0 || total > maxBytes || files.ContainsKey(name))
                        {
                            error = $"недопустимый файл «{name}»";
                            return null;
                        }
                        byte[] bytes = reader.ReadBytes(length);
                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing, so a truncated body is caught here.
                        if (bytes.Length != length) { error = "пакет оборван"; return null; }
                        files[name] = bytes;
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is FormatException)
            {
                // EndOfStreamException comes from a header cut short; FormatException from a
                // malformed string length prefix.
                error = "пакет испорчен: " + e.Message;
                return null;
            }
            return files;
        }

        /// <summary>
        /// Раскладывает пакет в <paramref name="root"/> как <i>тип</i>/<i>идентификатор</i>.
        /// null и <paramref name="error"/> если имя внутри не совпало, что-то не дочитано или хеш не сходится.
        /// </summary>
        public static string Unpack(byte[] data, string root, string expectedId, string expectedHash, long maxBytes, out string error)
        {
            // Read has already set error when it returns null, so it is passed through unchanged.
            Dictionary<string, byte[]> files = Read(data, maxBytes, out error);
            if (files == null) return null;

            if (!files.TryGetValue(PackManifest.FileName, out byte[] manifestBytes))
            {
                error = $"в пакете нет {PackManifest.FileName}";
                return null;
            }
            var errors = new List<string>();
            PackManifest manifest = PackManifest.Parse(Encoding.UTF8.GetString(manifestBytes), errors);
            if (manifest == null) { error = string.Join("; ", errors); return null; }

            // Refuses a pack whose manifest names a different id than the one requested.
            if (manifest.Id != expectedId)
            {
                error = $"пришёл пак «{manifest.Id}», а ждали «{expectedId}»";
                return null;
            }
            var expectedFiles = PackHash.FilesOf(manifest);
            // Equal counts plus every expected name present means the same set, because FilesOf
            // removes repeats and Read refuses repeated names.
            if (expectedFiles.Count != files.Count || !expectedFiles.TrueForAll(files.ContainsKey))
            {
                error = "файлы пакета не совпадают со списком files в манифесте";
                return null;
            }

            // The hash is computed over the received bytes; an empty expectedHash skips the
            // comparison.
            string actualHash = PackHash.Compute(files);
            if (!string.IsNullOrEmpty(expectedHash) && actualHash != expectedHash)
            {
                error = $"хеш не совпал ({PackHash.Short(actualHash)} вместо {PackHash.Short(expectedHash)}) — пакет испорчен в пути";
                return null;
            }

            // Type and id have passed Parse (a known type; an id of lowercase letters, digits,
            // dots, dashes and underscores), so the folder is root/type/id.
            string folder = Path.Combine(root, manifest.Type, manifest.Id);
            // Removing the old folder first keeps files from a previous copy of the pack from
            // surviving beside the new ones.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);

            foreach (KeyValuePair<string, byte[]> pair in files)
            {
                string path = Path.Combine(folder, pair.Key);
                // Names with slashes need their subfolders created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, pair.Value);
            }
            return folder;
        }
    }

    /// <summary>Общий хеш пака, чтобы у принимающего и раздающего считался одинаково.</summary>
    public static class PackHash
    {
        /// <summary>Как у Git: короткое имя для подписей и лога.</summary>
        public const int ShortLength = 8;

        /// <summary>
        /// SHA-256 со стабильной очерёдностью: все файлы пака вместе с манифестом по алфавиту.
        /// Учитывает длину имени и длину содержимого, чтобы разные разбиения байт давали разный хеш, null если файла нет.
        /// </summary>
        public static string Compute(string folder, PackManifest manifest)
        {
            // Sorted names from FilesOf, including manifest.json.
            var files = FilesOf(manifest);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                foreach (string file in files)
                {
                    string path = Path.Combine(folder, file);
                    // Returns null at the first missing file and yields no partial hash.
                    if (!File.Exists(path)) return null;
                    Append(sha, file, File.ReadAllBytes(path));
                }
                // An empty final block finishes the digest after all TransformBlock calls.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return ToHex(sha.Hash);
            }
        }

        /// <summary>То же, но по уже прочитанным байтам (когда пак пришёл по сети): имя файла -> содержимое.</summary>
        public static string Compute(IReadOnlyDictionary<string, byte[]> files)
        {
            var names = new List<string>(files.Keys);
            // Ordinal sort gives the same order as FilesOf, so both overloads hash files in the
            // same sequence.
            names.Sort(StringComparer.Ordinal);

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                foreach (string name in names) Append(sha, name, files[name]);
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return ToHex(sha.Hash);
            }
        }

        /// <summary>Первые <see cref="ShortLength"/> символов хеша для подписей и лога.</summary>
        public static string Short(string hash)
        {
            // Null becomes an empty string, hashes of eight characters or fewer come back whole,
            // longer ones are cut to eight.
            return string.IsNullOrEmpty(hash) || hash.Length <= ShortLength ? hash ?? string.Empty : hash.Substring(0, ShortLength);
        }

        public static List<string> FilesOf(PackManifest manifest)
        {
            // manifest.json is always included, so edits to the manifest change the hash; listed
            // names are normalised and repeats dropped.
            var files = new List<string> { PackManifest.FileName };
            foreach (string file in manifest.Files)
            {
                string normalized = file.Replace('\\', '/');
                if (!files.Contains(normalized)) files.Add(normalized);
            }
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        private static void Append(System.Security.Cryptography.HashAlgorithm sha, string relative, byte[] bytes)
        {
            // The header holds the name and byte length, each followed by a newline, so moving
            // bytes between adjacent files changes what is hashed.
            byte[] header = Encoding.UTF8.GetBytes(relative.Replace('\\', '/') + "\n" + bytes.Length + "\n");
            sha.TransformBlock(header, 0, header.Length, null, 0);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Two lowercase hex digits per byte: a SHA-256 digest becomes 64 characters.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
