using System.Collections.Generic;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Зачёт Наадыма по местам в мини-играх. Чистая модель: итоги каждой игры
    /// добавляются по именам игроков. Очки за место: 5, 3 и 2 за первые три,
    /// остальным — 1 за участие. Вышедшим очки не начисляются, но сыгранная
    /// игра им засчитывается.
    /// </summary>
    public sealed class NaadymStandings
    {
        /// <summary>Очко за участие: за итоги игры без призовых мест.</summary>
        public const int ParticipationPoints = 1;

        /// <summary>Призовые очки по местам: 1-е, 2-е, 3-е.</summary>
        public static readonly int[] PlacePoints = { 5, 3, 2 };

        private readonly Dictionary<string, Row> _rows = new();

        public int EventsPlayed { get; private set; }

        /// <summary>Очки за итоги одной игры: по призовому месту, иначе участие</summary>
        public static int PointsFor(int place)
        {
            // Any place outside 1..3, including 0 or a negative, earns only the participation
            // point.
            return place >= 1 && place <= PlacePoints.Length ? PlacePoints[place - 1] : ParticipationPoints;
        }

        /// <summary>Учет итогов одной игры: по имени, с вышедших очки не зачисляются</summary>
        public void Add(IReadOnlyList<ScoreEntry> ranking)
        {
            // An empty or null ranking is not counted as a played game.
            if (ranking == null || ranking.Count == 0) { return; }
            EventsPlayed++;
            foreach (var entry in ranking)
            {
                // Entries without a name are skipped. Rows are keyed by name, so two players with
                // the same name share one row.
                if (string.IsNullOrEmpty(entry.Name)) { continue; }
                if (!_rows.TryGetValue(entry.Name, out var row))
                {
                    row = new Row { Name = entry.Name };
                    _rows[entry.Name] = row;
                }
                row.Events++;
                // A player who left still gets the game counted in Events, but earns no points and
                // no win.
                if (entry.Left) { continue; }
                row.Points += PointsFor(entry.Place);
                if (entry.Place == 1) { row.Wins++; }
            }
        }

        /// <summary>строки зачёта: по очкам вниз, равные — по числу побед, затем по имени</summary>
        public List<Row> Sorted()
        {
            var rows = new List<Row>(_rows.Values);
            // For example, 8 points with 1 win ranks above 8 points with 0 wins. Full ties fall
            // back to ordinal name order.
            rows.Sort((a, b) => a.Points != b.Points ? b.Points.CompareTo(a.Points)
                : a.Wins == b.Wins ? string.CompareOrdinal(a.Name, b.Name)
                : b.Wins.CompareTo(a.Wins));
            return rows;
        }

        public void Clear()
        {
            _rows.Clear();
            EventsPlayed = 0;
        }

        /// <summary>Строка зачёта: имя, очки, победы, сыгранные игры</summary>
        public sealed class Row
        {
            public string Name { get; internal set; }
            public int Points { get; internal set; }
            public int Wins { get; internal set; }
            public int Events { get; internal set; }
        }
    }
}
