using System;
using System.IO;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Сколько и как передавать файлы вопросов с хоста на гостя — отдельно
    /// от Unity/сети, чтобы считалось без телевизора.
    /// </summary>
    /// <remarks>Целиком по надёжному каналу, 16 КБ за сообщение. Для файлов
    /// в пределах 2 МБ этого достаточно.</remarks>
    public sealed class QuizMediaTransfer
    {
        /// <summary>
        /// 16 KB per message; a file at the 2 MB limit takes 128 messages.
        /// </summary>
        public const int ChunkSize = 16 * 1024;

        /// <summary>Файлы больше этого хост не пересылает.</summary>
        public const int MaxBytes = 2 * 1024 * 1024;

        private readonly byte[][] _chunks;
        private int _received;

        public QuizMediaTransfer(int total)
        {
            // At least one slot, so a zero or negative total still gives a transfer that can
            // complete.
            _chunks = new byte[Math.Max(1, total)][];
        }

        public bool IsComplete => _received == _chunks.Length;

        /// <summary>
        /// Rounds up: 16385 bytes give 2 chunks. An empty file still counts as one chunk, which is
        /// sent empty.
        /// </summary>
        public static int ChunkCount(int length) =>
            Math.Max(1, (length + ChunkSize - 1) / ChunkSize);

        public static byte[] Chunk(byte[] file, int index)
        {
            int start = index * ChunkSize;
            // The last chunk is shorter; past the end it is empty rather than throwing.
            int count = Math.Max(0, Math.Min(ChunkSize, file.Length - start));
            var result = new byte[count];
            Array.Copy(file, start, result, 0, count);
            return result;
        }

        /// <returns><c>true</c>, если кусок встал на место (дубли и «вне» — нет).</returns>
        public bool Add(int index, byte[] chunk)
        {
            // A slot may be filled only once, so _received counts distinct chunks and IsComplete
            // can't be reached through duplicates.
            if (index < 0 || index >= _chunks.Length || _chunks[index] != null || chunk == null
                || chunk.Length > ChunkSize)
            {
                return false;
            }

            _chunks[index] = chunk;
            _received++;
            return true;
        }

        /// <returns>Файл целиком, или <c>null</c> — кусков ещё не хватает.</returns>
        public byte[] Assemble()
        {
            if (!IsComplete)
            {
                return null;
            }

            // Chunks may be shorter than ChunkSize, so the total length is summed rather than
            // computed from the count.
            int length = 0;
            foreach (byte[] part in _chunks)
            {
                length += part.Length;
            }

            var file = new byte[length];
            int offset = 0;
            foreach (byte[] part in _chunks)
            {
                Array.Copy(part, 0, file, offset, part.Length);
                offset += part.Length;
            }

            return file;
        }

        /// <summary>Куда гость кладёт файл: <c>&lt;корень&gt;/&lt;id пака&gt;/&lt;файл&gt;</c>.
        /// Id — от сервера, песочница в любом случае отсекает выход за корень.</summary>
        public static string CachePath(string cacheRoot, string packId, string relative)
        {
            // Rejects ids with separators or ".." so the pack folder stays one level under the
            // cache root.
            if (string.IsNullOrWhiteSpace(packId) || packId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || packId.Contains(".."))
            {
                return null;
            }

            string folder = Path.Combine(cacheRoot, packId);
            return QuizMediaLoader.Resolve(folder, relative);
        }
    }
}
