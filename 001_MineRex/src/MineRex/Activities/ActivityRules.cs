namespace MineRex.Activities
{
    /// <summary>
    /// Чистое правило состава игры: сколько участников нужно, когда отсчёт идёт,
    /// когда игра может закончиться. Не знает ничего о ходе активности — его знает
    /// <see cref="ActivityRunner"/>, а ему остаётся перенести результат на сеть.
    /// </summary>
    public readonly struct ActivityRules
    {
        public ActivityRules(int minPlayers, int maxPlayers, float countdownTime, float maxDuration, float resultsTime)
        {
            // Bounds are clamped so that at least one player is required and the maximum never
            // falls below the minimum. For example, (0, 0) becomes 1 and 1, and (4, 2) becomes 4
            // and 4.
            MinPlayers = minPlayers < 1 ? 1 : minPlayers;
            MaxPlayers = maxPlayers < MinPlayers ? MinPlayers : maxPlayers;
            // Times are stored as given, with no clamping.
            CountdownTime = countdownTime;
            MaxDuration = maxDuration;
            ResultsTime = resultsTime;
        }

        /// <summary>Без них отсчёт не начинается.</summary>
        public int MinPlayers { get; }

        /// <summary>Битком; дальше к игре не присоединишься.</summary>
        public int MaxPlayers { get; }

        /// <summary>Секунды отсчёта перед стартом.</summary>
        public float CountdownTime { get; }

        /// <summary>Сколько может длиться один матч; 0 — без ограничения по времени.</summary>
        public float MaxDuration { get; }

        /// <summary>Сколько показывается экран исхода.</summary>
        public float ResultsTime { get; }
    }
}
