using System.Collections.Generic;
using System.Text;

namespace MineRex.Core
{
    /// <summary>Ник публикуется в сети и рисуется в таблице игроков: управляющие символы
    /// выбрасываются, пробелы схлопываются. Ошибок нет — пустой ник тихо заменяется на "Игрок".</summary>
    public static class PlayerNameRules
    {
        public const int MaxLength = 20;
        public const string DefaultName = "Игрок";

        /// <param name="raw">Введённый ник; null или пустой → имя по умолчанию.</param>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return DefaultName;

            var sb = new StringBuilder(raw.Length);
            bool pendingSpace = false;
            foreach (char c in raw)
            {
                // Whitespace runs collapse to one space, and leading whitespace is dropped because
                // sb is still empty.
                if (char.IsWhiteSpace(c))
                {
                    // A pending trailing space is never written, so trailing whitespace is
                    // dropped.
                    pendingSpace = sb.Length > 0;
                }
                else if (!char.IsControl(c))
                {
                    if (pendingSpace)
                    {
                        sb.Append(' ');
                        pendingSpace = false;
                    }

                    sb.Append(c);
                }
            }

            string name = sb.ToString();
            // The cut can end on a space, hence TrimEnd; an all-space result can't happen since
            // the first char isn't a space.
            if (name.Length > MaxLength) name = name.Substring(0, MaxLength).TrimEnd();
            return name.Length == 0 ? DefaultName : name;
        }

        /// <summary>
        /// Ник как есть, если он не занят (без учёта регистра); иначе с номером — «ник 2»,
        /// «ник 3»…, укороченный так, чтобы не выйти за <see cref="MaxLength"/>.
        /// </summary>
        public static string MakeUnique(string name, IEnumerable<string> taken)
        {
            // Null taken means nothing is occupied.
            var occupied = new HashSet<string>(taken ?? new string[0], System.StringComparer.OrdinalIgnoreCase);
            if (!occupied.Contains(name)) return name;

            // No upper bound: the loop ends because taken is finite.
            for (int i = 2; ; i++)
            {
                string suffix = " " + i;
                // Example: a 20-char name plus " 2" is cut to 18 chars (then TrimEnd) + " 2".
                string candidate = (name.Length + suffix.Length <= MaxLength
                        ? name
                        : name.Substring(0, MaxLength - suffix.Length).TrimEnd())
                    + suffix;
                if (!occupied.Contains(candidate)) return candidate;
            }
        }
    }
}
