/*
 * Shows the live status text of one activity on its board. The static helpers turn values passed
 * to them into strings and touch no component state, so other screens can reuse them. Update finds
 * the runner by scene name if none is assigned. It then rebuilds the text only once per refresh
 * interval, reads the runner's state, time, winners and rules, feeds them to Describe and adds the
 * how-to-play line. The TMP text is assigned only when the result differs.
 */
using System.Globalization;
using System.Text;
using MineRex.Core;
using TMPro;
using UnityEngine;

namespace MineRex.Activities
{
    public sealed class ActivityBoard : MonoBehaviour
    {
        [SerializeField] private ActivityRunner _runner;
        [SerializeField] private TMP_Text _text;
        [Tooltip("Как часто обновлять текст, с")]
        [SerializeField, Min(0.02f)] private float _refreshInterval = 0.1f;

        /// <summary>
        /// Appended after scores shown in seconds.
        /// </summary>
        private const string SecondsUnit = " с";

        private readonly StringBuilder _builder = new StringBuilder();

        /// <summary>
        /// Adds up frame time until it reaches _refreshInterval, then resets to zero.
        /// </summary>
        private float _timer;

        /// <summary>
        /// Each of these calls Loc.T on every access rather than keeping a copy.
        /// </summary>
        private static string IdleText => Loc.T("activity.board.idle");
        private static string LobbyText => Loc.T("activity.board.lobby");
        private static string HostStartText => Loc.T("activity.board.host_start");
        private static string CountdownText => Loc.T("activity.board.countdown");
        private static string RunningText => Loc.T("activity.board.running");
        private static string RunningNoLimitText => Loc.T("activity.board.running_no_limit");
        private static string ResultsText => Loc.T("activity.board.results");
        private static string WinnerText => Loc.T("activity.board.winner");
        private static string WinnersText => Loc.T("activity.board.winners");
        private static string LastWinnerText => Loc.T("activity.board.last_winner");
        private static string NoWinnerText => Loc.T("activity.board.no_winner");
        private static string LeftMark => Loc.T("activity.board.left");

        public static string Describe(string title, ActivityState state, int participants, int ready, ActivityRules rules, float timeLeft, ActivityStopReason reason, bool showHostHint, string resultLine = null)
        {
            // Both null and empty count as no result line.
            var haveResult = !string.IsNullOrEmpty(resultLine);
            string body;
            switch (state)
            {
                case ActivityState.Lobby:
                    // Arguments go in positionally: {0} participants, {1} max, {2} min, {3} ready.
                    // The host hint is added only when showHostHint is true.
                    body = string.Format(LobbyText, participants, rules.MaxPlayers, rules.MinPlayers, ready)
                        + (showHostHint ? HostStartText : string.Empty);
                    break;
                case ActivityState.Countdown:
                    // Rounding up means 2.1 s shows as 3, and the last second shows 1 rather than
                    // 0.
                    body = string.Format(CountdownText, Mathf.CeilToInt(timeLeft));
                    break;
                case ActivityState.Running:
                    // A MaxDuration of 0 or less selects the text without a timer.
                    body = rules.MaxDuration > 0f
                        ? string.Format(RunningText, FormatTime(timeLeft))
                        : RunningNoLimitText;
                    break;
                case ActivityState.Results:
                    body = string.Format(ResultsText, DescribeReason(reason))
                        + (haveResult ? "\n" + resultLine : string.Empty);
                    break;
                default:
                    // Idle and any unlisted state land here. The last winners, if any, are wrapped
                    // in LastWinnerText.
                    body = IdleText + (haveResult ? string.Format(LastWinnerText, resultLine) : string.Empty);
                    break;
            }
            return title + "\n" + body;
        }

        /// <summary>Очки по формату игры: «12» или «12.3 с».</summary>
        public static string FormatScore(float score, ScoreFormat format)
        {
            if (format == ScoreFormat.Seconds)
            {
                // Invariant culture keeps "." as the decimal mark in every locale. For example,
                // 12.34 becomes "12.3 с".
                return score.ToString("0.0", CultureInfo.InvariantCulture) + SecondsUnit;
            }
            // Mathf.RoundToInt rounds half to even, so 12.5 gives "12" and 12.6 gives "13".
            return Mathf.RoundToInt(score).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Победители с очками первого места; без итогов — пусто, без победителей — «нет победителя».</summary>
        public static string DescribeWinners(System.Collections.Generic.IReadOnlyList<ScoreEntry> ranking, ScoreFormat format)
        {
            if (ranking == null || ranking.Count == 0)
            {
                return string.Empty;
            }
            var names = new StringBuilder();
            int count = 0;
            // The ranking must list place-1 entries first. The loop ends at the first entry that
            // is not in place 1 or whose player has left, so a leaver in first place ends the list
            // there.
            for (int i = 0; i < ranking.Count && ranking[i].Place == 1 && !ranking[i].Left; i++)
            {
                names.Append(count > 0 ? ", " : string.Empty).Append(ranking[i].Name);
                count++;
            }
            if (count == 0)
            {
                return NoWinnerText;
            }
            // The score comes from ranking[0]. For example, A and B tied at place 1 with 12 give
            // WinnersText filled with "A, B" followed by " (12)".
            return string.Format(count > 1 ? WinnersText : WinnerText, names) + " (" + FormatScore(ranking[0].Score, format) + ")";
        }

        /// <summary>Строки таблицы очков («1. Имя — 12»), отключившиеся помечены.</summary>
        public static string DescribeRanking(System.Collections.Generic.IReadOnlyList<ScoreEntry> ranking, ScoreFormat format)
        {
            var builder = new StringBuilder();
            // Each entry becomes "place. name — score", plus the leaver mark for players who left.
            for (int i = 0; i < ranking.Count; i++)
            {
                var entry = ranking[i];
                builder.Append(i > 0 ? "\n" : string.Empty)
                    .Append(entry.Place).Append(". ").Append(entry.Name).Append(" — ").Append(FormatScore(entry.Score, format))
                    .Append(entry.Left ? LeftMark : string.Empty);
            }
            return builder.ToString();
        }

        public static string DescribeReason(ActivityStopReason reason)
        {
            switch (reason)
            {
                case ActivityStopReason.Finished:
                    return Loc.T("activity.reason.finished");
                case ActivityStopReason.TimeUp:
                    return Loc.T("activity.reason.time_up");
                case ActivityStopReason.AllPlayersLeft:
                    return Loc.T("activity.reason.all_left");
                case ActivityStopReason.Cancelled:
                    return Loc.T("activity.reason.cancelled");
                default:
                    // A dash stands in for any reason not listed here.
                    return "—";
            }
        }

        /// <summary>Секунды → «М:СС» с округлением вверх; отрицательное — 0:00.</summary>
        public static string FormatTime(float seconds)
        {
            // Rounds up and clamps at zero. For example, 61.2 → 62 → "1:02", and -5 → "0:00".
            // Minutes are not capped, so 3600 gives "60:00".
            int total = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return string.Format("{0}:{1:00}", total / 60, total % 60);
        }

        private void Update()
        {
            if (_runner == null)
            {
                // While no runner exists in this scene, the lookup is repeated every frame.
                _runner = ActivityRoom.RunnerIn(gameObject.scene.name);
            }
            if (_runner == null || _text == null)
            {
                return;
            }
            _timer += Time.deltaTime;
            if (_timer < _refreshInterval)
            {
                return;
            }
            _timer = 0f;
            // An unspawned runner is shown as Idle, whatever its stored State.
            var state = _runner.IsNetworkSpawned ? _runner.State : ActivityState.Idle;
            // Winners appear only after a match ends or while idle. In Results they go under the
            // reason; in Idle they become the "last winner" line.
            var result = state == ActivityState.Results || state == ActivityState.Idle
                ? _runner.WinnersText
                : null;
            // The host hint appears only when the runner is spawned and this instance is the
            // server.
            string text = Describe(
                _runner.DisplayName,
                state,
                _runner.Participants.Count,
                _runner.ReadyCount,
                _runner.Rules,
                _runner.TimeLeft,
                _runner.LastStopReason,
                _runner.IsNetworkSpawned && _runner.IsServerInitialized,
                result);
            // В покое и при записи под статусом — как играть.
            string rules = _runner.RulesText;
            if ((state == ActivityState.Idle || state == ActivityState.Lobby) && !string.IsNullOrEmpty(rules))
            {
                // The rules line is drawn at 70% size using a TMP rich-text size tag.
                text += "\n<size=70%>" + rules + "</size>";
            }
            // The text is assigned only when it differs from what is already shown.
            if (_text.text != text)
            {
                _text.text = text;
            }
        }
    }
}
