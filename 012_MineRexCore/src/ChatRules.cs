/*
 * Chat input rules: per-sender rate limiting and reduction of message text to a bounded
 * single-line form.
 */
using System.Collections.Generic;
using System.Text;

namespace MineRex.Core
{
    public sealed class ChatRateLimiter
    {
        readonly Dictionary<int, Queue<float>> _recent = new Dictionary<int, Queue<float>>();

        /// <summary>
        /// Accepts at most BurstCount messages in any BurstWindow seconds and none within
        /// MinInterval of the last accepted one; only accepted times are stored. Example: accepted
        /// at 0, 1, 2, 3 and 4, a message at 4.5 is refused (five remain), one at 5.5 passes
        /// because 0 has aged out.
        /// </summary>
        public bool TryAccept(int senderId, float now)
        {
            if (!_recent.TryGetValue(senderId, out Queue<float> times))
            {
                times = new Queue<float>();
                _recent[senderId] = times;
            }
            while (times.Count > 0 && now - times.Peek() > ChatRules.BurstWindow)
                times.Dequeue();
            float last = float.NegativeInfinity;
            foreach (float t in times)
                last = t;
            if (times.Count >= ChatRules.BurstCount || now - last < ChatRules.MinInterval)
                return false;
            times.Enqueue(now);
            return true;
        }

        public void Forget(int senderId)
        {
            _recent.Remove(senderId);
        }
    }

    public static class ChatRules
    {
        public const int MaxLength = 200;
        public const float MinInterval = 0.4f;
        public const int BurstCount = 5;
        public const float BurstWindow = 5f;

        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            var result = new StringBuilder(text.Length);
            bool pendingSpace = false;
            foreach (char c in text)
            {
                // Runs of whitespace or control characters become one space between words, and
                // leading or trailing runs vanish: "  hi\n\n<b>  " gives "hi ‹b›". Angle brackets
                // become ‹ ›, and output stops at MaxLength characters.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    pendingSpace = result.Length > 0;
                    continue;
                }
                if (pendingSpace)
                {
                    result.Append(' ');
                    pendingSpace = false;
                }
                result.Append(c == '<' ? '‹' : c == '>' ? '›' : c);
                if (result.Length >= MaxLength)
                    break;
            }
            return result.ToString();
        }
    }
}
