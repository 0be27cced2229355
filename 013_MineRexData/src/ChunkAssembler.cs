/*
 * Splits a byte array into 16 KB pieces for sending, and on the receiving side collects pieces by
 * index until every slot is filled, then joins them in index order. The sender uses ChunkCount and
 * Chunk; the receiver builds an instance with that count, calls Add for each arriving piece,
 * checks IsComplete, then calls Assemble.
 */
using System;

namespace MineRex.Data
{
    /// <summary>Режет пак на куски по 16 КБ и собирает их обратно.</summary>
    public sealed class ChunkAssembler
    {
        public const int ChunkSize = 16 * 1024;

        private readonly byte[][] _chunks;
        private int _received;

        public ChunkAssembler(int total)
        {
            // Math.Max(1, total) still gives one slot for a zero or negative total, matching
            // ChunkCount, which never returns less than 1.
            _chunks = new byte[Math.Max(1, total)][];
        }

        public int Total => _chunks.Length;
        public int Received => _received;
        public bool IsComplete => _received == _chunks.Length;

        /// <summary>
        /// Ceiling division: 40000 bytes gives (40000 + 16383) / 16384 = 3 chunks; 0 bytes gives 0,
        /// raised to 1 empty chunk.
        /// </summary>
        public static int ChunkCount(int length) => Math.Max(1, (length + ChunkSize - 1) / ChunkSize);

        public static byte[] Chunk(byte[] data, int index)
        {
            int start = index * ChunkSize;
            // Only the last chunk is shorter: for 40000 bytes, index 2 starts at 32768 and takes
            // min(16384, 7232) = 7232 bytes.
            int size = Math.Max(0, Math.Min(ChunkSize, data.Length - start));
            byte[] chunk = new byte[size];
            Array.Copy(data, start, chunk, 0, size);
            return chunk;
        }

        /// <summary>false если кусок дублируется, за границей или уже собрано — его просто не принимаем.</summary>
        public bool Add(int index, byte[] chunk)
        {
            // Rejecting an occupied slot keeps _received a count of distinct slots, which
            // IsComplete relies on.
            if (index < 0 || index >= _chunks.Length || _chunks[index] != null || chunk == null) return false;
            _chunks[index] = chunk;
            _received++;
            return true;
        }

        public byte[] Assemble()
        {
            // Chunks may differ in length, so the total is summed first and each one is copied at
            // a running offset.
            if (!IsComplete) return null;
            int length = 0;
            foreach (byte[] chunk in _chunks) length += chunk.Length;
            byte[] data = new byte[length];
            int offset = 0;
            foreach (byte[] chunk in _chunks)
            {
                Array.Copy(chunk, 0, data, offset, chunk.Length);
                offset += chunk.Length;
            }
            return data;
        }
    }
}
