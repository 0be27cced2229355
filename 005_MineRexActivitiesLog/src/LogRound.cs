using System.Collections.Generic;
using System.Linq;

namespace MineRex.Activities.Log
{
    /// <summary>
    /// Один раунд «Бревна»: список оставшихся. Конец, когда остался не больше одного;
    /// если участник был один — когда выбыл и он.
    /// </summary>
    public sealed class LogRound
    {
        private readonly List<int> _remaining = new List<int>();

        public int StartedWith { get; private set; }
        public IReadOnlyList<int> Remaining => _remaining;
        /// <summary>
        /// A round that starts with one player runs until that player falls. A round with two or
        /// more ends when one is left, and a round with zero is over at once.
        /// </summary>
        public bool IsOver => StartedWith >= 2 ? _remaining.Count <= 1 : _remaining.Count == 0;

        public void Start(IEnumerable<int> participants)
        {
            _remaining.Clear();
            // The list is not deduplicated, so a repeated id would need Eliminate to be called
            // once for each copy.
            _remaining.AddRange(participants);
            StartedWith = _remaining.Count;
        }

        public bool IsIn(int clientId) => _remaining.Contains(clientId);

        /// <summary>Выбывает. false — его уже тут не было.</summary>
        public bool Eliminate(int clientId) => _remaining.Remove(clientId);
    }
}
