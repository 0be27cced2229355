/*
 * Turns activity events into chat system messages, each made of a localization key and string
 * arguments. Numbers are formatted with invariant culture. Send looks up the chat service on every
 * call and does nothing when none is registered, so callers need no check of their own.
 */
using System.Globalization;
using System.Text;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Системные сообщения активностей в чат: запись, отсчёт, старт, итоги.
    /// Нет сервиса чата — сообщение не отправляется.
    /// </summary>
    public static class ActivityChat
    {
        /// <summary>Имена победителей через запятую; нет победителей — пустая строка.</summary>
        public static string WinnerNames(System.Collections.Generic.IReadOnlyList<ScoreEntry> ranking)
        {
            var names = new StringBuilder();
            // A null ranking gives an empty string. The loop stops at the first entry not in place
            // 1, but leavers in place 1 are skipped rather than ending the list, unlike
            // ActivityBoard.DescribeWinners.
            for (int i = 0; ranking != null && i < ranking.Count && ranking[i].Place == 1; i++)
            {
                if (!ranking[i].Left)
                {
                    names.Append(names.Length > 0 ? ", " : string.Empty).Append(ranking[i].Name);
                }
            }
            return names.ToString();
        }

        public static void Signup(string name, int count, int max)
        {
            Send("activity.chat.signup", name, Number(count), Number(max));
        }

        public static void Countdown(string name, float seconds, int count)
        {
            // Seconds round up, so 4.2 is sent as "5".
            Send("activity.chat.countdown", name, Number(Mathf.CeilToInt(seconds)), Number(count));
        }

        public static void Started(string name, int count)
        {
            Send("activity.chat.started", name, Number(count));
        }

        public static void Finished(string name, string winners)
        {
            // A null or empty winners string switches to the no-winner message, which takes only
            // the activity name.
            if (string.IsNullOrEmpty(winners))
            {
                Send("activity.chat.nowinner", name);
                return;
            }
            Send("activity.chat.results", name, winners);
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static void Send(string key, params string[] args)
        {
            // Arguments pass through unchanged, so their order must match the placeholders of the
            // key.
            if (ServiceLocator.TryGet(out ITextChat chat))
            {
                chat.ServerSystem(key, args);
            }
        }
    }
}
