using System;
using System.Collections.Generic;

namespace MineRex.Activities
{
    public enum ScoreFormat
    {
        /// <summary>Очки.</summary>
        Points,
        /// <summary>Секунды.</summary>
        Seconds,
    }

    public enum ScoreOrder
    {
        /// <summary>Больше — лучше.</summary>
        HigherWins,
        /// <summary>Меньше — лучше.</summary>
        LowerWins,
    }

    /// <summary>Строка готового списка мест: кто, сколько, какое место.</summary>
    public struct ScoreEntry
    {
        public int ClientId;
        public string Name;
        public float Score;
        public int Place;
        public bool Left;
    }

    /// <summary>
    /// Таблица очков одного забега: кто в ней есть и сколько набрал.
    /// Мест не хранит: кто куда встал, считается из очков при построении списка.
    /// </summary>
    public sealed class ScoreBoard
    {
        /// <summary>
        /// Keeps first-appearance order for tie-breaking; the dictionary alone gives no stable
        /// order.
        /// </summary>
        private readonly List<int> _order = new List<int>();
        private readonly Dictionary<int, float> _scores = new Dictionary<int, float>();
        private readonly HashSet<int> _left = new HashSet<int>();

        /// <summary>Растёт, когда таблица меняется: кому-то пришло очко или игрок вышел.</summary>
        public int Version { get; private set; }

        public IReadOnlyList<int> Players => _order;

        /// <summary>Новый забег: все начинают с нуля. Повторные id не дублируются.</summary>
        public void Reset(IEnumerable<int> participants)
        {
            _order.Clear();
            _scores.Clear();
            _left.Clear();
            foreach (int id in participants)
            {
                // Duplicates keep their first position and a single zero score.
                if (!_scores.ContainsKey(id))
                {
                    _order.Add(id);
                    _scores[id] = 0f;
                }
            }
            Version++;
        }

        public bool Has(int clientId) => _scores.ContainsKey(clientId);

        public float Get(int clientId) => _scores.TryGetValue(clientId, out var score) ? score : 0f;

        public bool HasLeft(int clientId) => _left.Contains(clientId);

        /// <summary>Новый счёт. Без изменений — версию не трогает.</summary>
        public bool Set(int clientId, float score)
        {
            if (!_scores.TryGetValue(clientId, out float current))
            {
                return false;
            }
            // Exact float comparison: any difference at all bumps the version, and equal values
            // send nothing.
            if (current != score)
            {
                _scores[clientId] = score;
                Version++;
            }
            return true;
        }

        /// <summary>
        /// For an unknown id Get returns 0, but Set then refuses, so no entry is ever created here.
        /// </summary>
        public bool Add(int clientId, float points) => Set(clientId, Get(clientId) + points);

        /// <summary>Вышел посреди забега: в таблице остаётся, но ставится после оставшихся.</summary>
        public void MarkLeft(int clientId)
        {
            if (_scores.ContainsKey(clientId) && _left.Add(clientId))
            {
                Version++;
            }
        }

        /// <summary>
        /// Готовый список мест: сначала те, кто был до конца, потом вышедшие; внутри — по очкам.
        /// При равенстве держится порядок появления — чтобы список не прыгал от кадра к кадру.
        /// </summary>
        public void BuildRanking(ScoreOrder order, Func<int, string> nameOf, List<ScoreEntry> output)
        {
            output.Clear();
            foreach (int id in _order)
            {
                output.Add(new ScoreEntry
                {
                    ClientId = id,
                    Name = nameOf != null ? nameOf(id) : string.Empty,
                    Score = _scores[id],
                    Left = _left.Contains(id),
                });
            }
            // Maps id to first-appearance position so ties sort stably; List.Sort alone does not
            // keep equal elements in order.
            var index = new Dictionary<int, int>();
            for (int i = 0; i < _order.Count; i++)
            {
                index[_order[i]] = i;
            }

            output.Sort((a, b) =>
            {
                // false sorts before true, so players who stayed always come before those who
                // left, whatever the scores.
                int byLeft = a.Left.CompareTo(b.Left);
                if (byLeft != 0)
                {
                    return byLeft;
                }
                int byScore = order == ScoreOrder.HigherWins
                    ? b.Score.CompareTo(a.Score)
                    : a.Score.CompareTo(b.Score);
                return byScore != 0 ? byScore : index[a.ClientId].CompareTo(index[b.ClientId]);
            });

            for (int i = 0; i < output.Count; i++)
            {
                var entry = output[i];
                bool sameScore = i > 0 &&
                                 output[i - 1].Left == entry.Left &&
                                 output[i - 1].Score == entry.Score;
                // Ties share a place and the next one skips: scores 10, 10, 7 give places 1, 1, 3.
                entry.Place = sameScore ? output[i - 1].Place : i + 1;
                output[i] = entry;
            }
        }
    }
}
