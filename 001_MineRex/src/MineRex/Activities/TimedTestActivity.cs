/*
 * Test activity that scores each participant by horizontal distance walked. Every server tick, it
 * compares each avatar's ground-plane position with the previous tick's position and adds the step
 * to a running total. ServerTick reads participants, avatars and the scoreboard from the context
 * stored at ServerStart; ServerStop drops that context, which turns later ticks into no-ops.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Проверочная активность: ничего не спавнит и пишет очко за каждый пройденный участником
    /// метр по земле.
    /// </summary>
    public sealed class TimedTestActivity : MonoBehaviour, IActivity
    {
        public const string ActivityId = "test.timed";

        private readonly Dictionary<int, Vector3> _lastPositions = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, float> _distances = new Dictionary<int, float>();

        // Скачок позиции больше этого за тик — телепорт, а не шаг: в очки он не идёт.
        private const float MaxStepPerFrame = 3f;

        private ActivityContext _context;

        public string Id => ActivityId;

        public int StartCount { get; private set; }
        public ActivityStopReason LastStopReason { get; private set; }

        public void ServerStart(ActivityContext context)
        {
            // Totals from any previous run are cleared below, so each start scores from zero.
            StartCount++;
            _context = context;
            _lastPositions.Clear();
            _distances.Clear();
            Debug.Log($"[Activity] {Id}: старт, участников {context.Participants.Count}.");
        }

        public void ServerTick(float deltaTime)
        {
            if (_context == null)
            {
                return;
            }
            foreach (int clientId in _context.Participants)
            {
                // A missing avatar skips the client without touching its last position, so the
                // next step is measured from where it was last seen.
                if (!_context.TryGetAvatar(clientId, out var avatar))
                {
                    continue;
                }
                // Height is zeroed, so jumping and falling add nothing.
                Vector3 position = Flat(avatar.Position);
                // A client's first tick only records a position.
                if (_lastPositions.TryGetValue(clientId, out var last))
                {
                    float step = Vector3.Distance(last, position);
                    // Larger jumps are discarded, but the position is still updated below: a move
                    // from (0,0) to (5,0) in one tick adds nothing, and a later move to (6,0) adds
                    // 1.
                    if (step <= MaxStepPerFrame)
                    {
                        _distances.TryGetValue(clientId, out float total);
                        total += step;
                        _distances[clientId] = total;
                        // The score is the floored total, so 2.7 units score 2; Set ignores
                        // unchanged values, so the board version moves only when a whole unit is
                        // crossed.
                        _context.Scores.Set(clientId, Mathf.Floor(total));
                    }
                }
                _lastPositions[clientId] = position;
            }
        }

        public void ServerParticipantLeft(int clientId)
        {
            Debug.Log($"[Activity] {Id}: участник #{clientId} вышел посреди игры.");
        }

        public void ServerStop(ActivityStopReason reason)
        {
            LastStopReason = reason;
            // From here ServerTick returns at once until the next ServerStart.
            _context = null;
        }

        private static Vector3 Flat(Vector3 value) => new Vector3(value.x, 0f, value.z);
    }
}
