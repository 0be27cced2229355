/*
 * Plays players off in single-elimination rounds after a seeded shuffle, with no Unity or network
 * state. _round holds the current round in pairing order, _pair points at the current pair, and
 * winners gather in _winners. Settle turns a finished round into the next one until a single
 * Champion remains.
 */
using System.Collections.Generic;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Сетка схваток на выбывание. Чистая модель: пары по жребию, победители
    /// переходят в следующий круг, лишний участник круга проходит без схватки.
    /// </summary>
    public sealed class KhureshBracket
    {
        private readonly List<int> _round = new();
        private readonly List<int> _winners = new();
        private readonly Dictionary<int, int> _wins = new();
        /// <summary>
        /// Index of the current pair's first player in _round; pairs are (0,1), (2,3) and so on.
        /// </summary>
        private int _pair;

        public int Champion { get; private set; } = -1;

        public KhureshBracket(IEnumerable<int> players, int seed)
        {
            _round.AddRange(players);
            var random = new System.Random(seed);
            // Fisher–Yates shuffle: the same seed and player order give the same bracket.
            for (int i = _round.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (_round[i], _round[j]) = (_round[j], _round[i]);
            }
            foreach (int player in _round) { _wins[player] = 0; }
            RoundNumber = 1;
            // One player becomes Champion at once; with no players there is neither a champion nor
            // a match.
            Settle();
        }

        public int RoundNumber { get; private set; }

        /// <summary>
        /// Чемпион определён или схваток больше нет.
        /// </summary>
        public bool IsFinished => Champion >= 0 || _round.Count - _pair < 2;

        public int WinsOf(int player) => _wins.TryGetValue(player, out int w) ? w : 0;

        public bool TryGetMatch(out int a, out int b)
        {
            a = b = -1;
            if (Champion >= 0 || _round.Count - _pair < 2) { return false; }
            a = _round[_pair];
            b = _round[_pair + 1];
            return true;
        }

        public void ReportWinner(int winner)
        {
            if (!TryGetMatch(out int a, out int b) || (winner != a && winner != b)) { return; }
            _wins[winner] = WinsOf(winner) + 1;
            _winners.Add(winner);
            _pair += 2;
            Settle();
        }

        /// <summary>Участник вышел: в текущей схватке победа достаётся сопернику, иначе он выбывает из сетки</summary>
        public void Remove(int player)
        {
            if (Champion >= 0) { return; }
            if (TryGetMatch(out int a, out int b) && (a == player || b == player))
            {
                ReportWinner(a == player ? b : a);
                return;
            }
            // An index at or past _pair means the player still waits in this round; an earlier
            // index means they already advanced into _winners. A player who is not found gives -1
            // and falls through to the _winners check.
            int index = _round.IndexOf(player);
            if (index >= _pair) { _round.RemoveAt(index); Settle(); return; }
            if (_winners.Remove(player)) { Settle(); }
        }

        /// <summary>переход к следующему кругу, пока не останется один чемпион</summary>
        private void Settle()
        {
            while (Champion < 0)
            {
                int remain = _round.Count - _pair;
                if (remain >= 2) { return; }
                // With 5 players, after pairs (0,1) and (2,3), player 4 moves on unplayed, giving
                // 3 winners; the next round has one pair and a bye, and the round after that
                // crowns the champion.
                if (remain == 1) { _winners.Add(_round[_pair]); _pair++; }
                if (_winners.Count == 1) { Champion = _winners[0]; return; }
                // If everyone has left, there is no champion and TryGetMatch keeps returning
                // false.
                if (_winners.Count == 0) { return; }
                _round.Clear();
                _round.AddRange(_winners);
                _winners.Clear();
                _pair = 0;
                RoundNumber++;
            }
        }
    }
}
