/*
 * Tracks one activity's cycle from Idle through Lobby, Countdown, Running and Results, along with
 * who joined, who is ready and who voted for a rematch. Callers feed it membership changes through
 * Join, Leave, SetReady, VoteRematch and RequestStart, and elapsed time through Tick; timed phases
 * advance only inside Tick. Every transition goes through SetState, which restarts the phase
 * clock, prunes the ready and rematch sets and raises StateChanged. Idle always means an empty
 * roster.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Activities
{
    /// <summary>
    /// Idle is the default value, so a new machine starts there.
    /// </summary>
    public enum ActivityState : byte
    {
        Idle,
        Lobby,
        Countdown,
        Running,
        Results,
    }

    public enum ActivityStopReason : byte
    {
        None,
        Finished,
        TimeUp,
        AllPlayersLeft,
        Cancelled,
        Error,
    }

    /// <summary>
    /// Состояние одной активности. Чистый класс без Unity, поэтому его можно проверить
    /// тестами ровно теми вызовами, что дёргает раннер.
    /// </summary>
    public sealed class ActivityStateMachine
    {
        private readonly ActivityRules _rules;
        private readonly List<int> _participants = new List<int>();
        /// <summary>
        /// Always a subset of participants; emptied on entering Lobby, Running or Idle.
        /// </summary>
        private readonly HashSet<int> _ready = new HashSet<int>();
        /// <summary>
        /// Filled only during Results and cleared when that phase is left.
        /// </summary>
        private readonly List<int> _rematch = new List<int>();

        public ActivityStateMachine(ActivityRules rules)
        {
            _rules = rules;
        }

        /// <summary>
        /// Raised with the previous and next state after State and TimeInState are updated; on
        /// entering Idle it fires before the roster is cleared, so handlers still see who took
        /// part.
        /// </summary>
        public event Action<ActivityState, ActivityState> StateChanged;

        public ActivityRules Rules => _rules;

        public ActivityState State { get; private set; }

        public float TimeInState { get; private set; }

        /// <summary>Почему последний ран дошёл до результатов (или был брошен).</summary>
        public ActivityStopReason LastStopReason { get; private set; }

        public IReadOnlyList<int> Participants => _participants;

        public int ReadyCount => _ready.Count;

        public bool IsParticipant(int clientId) => _participants.Contains(clientId);

        public bool IsReady(int clientId) => _ready.Contains(clientId);

        public IReadOnlyList<int> RematchVoters => _rematch;

        /// <summary>Участник хочет ещё раз в том же составе.</summary>
        public bool VoteRematch(int clientId)
        {
            // Votes count only in Results, only from participants, and only once each.
            if (State != ActivityState.Results ||
                !_participants.Contains(clientId) ||
                _rematch.Contains(clientId))
            {
                return false;
            }
            _rematch.Add(clientId);
            return true;
        }

        /// <summary>Длительность текущей фазы, если она по времени; иначе 0.</summary>
        public float StateDuration
        {
            get
            {
                // Idle and Lobby are untimed and report 0; a MaxDuration of 0 makes Running report
                // 0 too.
                return State switch
                {
                    ActivityState.Countdown => _rules.CountdownTime,
                    ActivityState.Running => _rules.MaxDuration,
                    ActivityState.Results => _rules.ResultsTime,
                    _ => 0f,
                };
            }
        }

        public float TimeLeft
        {
            get
            {
                float duration = StateDuration;
                // Example: with CountdownTime 5 and TimeInState 3.2 this gives 1.8; once Tick
                // overshoots to 5.1 it clamps to 0.
                return duration > 0f ? Math.Max(0f, duration - TimeInState) : 0f;
            }
        }

        public bool Join(int clientId)
        {
            // Duplicates and a full roster are refused before any state change, so a rejected join
            // never wakes an Idle activity.
            if (_participants.Contains(clientId) || _participants.Count >= _rules.MaxPlayers)
            {
                return false;
            }
            if (State == ActivityState.Idle)
            {
                // The first join opens the lobby; StateChanged fires here before the participant
                // is added, so listeners see an empty roster.
                SetState(ActivityState.Lobby);
            }
            else if (State != ActivityState.Lobby && State != ActivityState.Countdown)
            {
                // Running and Results refuse newcomers; joining mid-countdown is allowed and does
                // not stop the countdown.
                return false;
            }
            _participants.Add(clientId);
            return true;
        }

        public bool Leave(int clientId)
        {
            if (!_participants.Remove(clientId))
            {
                return false;
            }
            _ready.Remove(clientId);
            _rematch.Remove(clientId);

            // Leaving during Results only shrinks the roster, which can make the remaining rematch
            // votes unanimous on the next Tick.
            switch (State)
            {
                case ActivityState.Lobby:
                    if (_participants.Count == 0)
                    {
                        SetState(ActivityState.Idle);
                    }
                    else if (_ready.Count == _participants.Count &&
                             _participants.Count >= _rules.MinPlayers)
                    {
                        // Removing the only unready player can complete the ready set: with
                        // MinPlayers 2, three participants and two ready, the unready one leaving
                        // starts the countdown.
                        SetState(ActivityState.Countdown);
                    }
                    break;
                case ActivityState.Countdown:
                    if (_participants.Count == 0)
                    {
                        SetState(ActivityState.Idle);
                    }
                    else if (_participants.Count < _rules.MinPlayers)
                    {
                        // Dropping below the minimum aborts the countdown, and entering Lobby also
                        // wipes every ready flag.
                        SetState(ActivityState.Lobby);
                    }
                    break;
                case ActivityState.Running:
                    if (_participants.Count == 0)
                    {
                        // An emptied run ends through Finish, so LastStopReason becomes
                        // AllPlayersLeft and the machine moves to Results.
                        Finish(ActivityStopReason.AllPlayersLeft);
                    }
                    break;
            }
            return true;
        }

        public bool SetReady(int clientId, bool ready)
        {
            if (!_participants.Contains(clientId) ||
                (State != ActivityState.Lobby && State != ActivityState.Countdown))
            {
                return false;
            }
            if (ready)
            {
                _ready.Add(clientId);
                // The countdown starts only when every participant is ready and the minimum is
                // met; readying during Countdown just records the flag.
                if (State == ActivityState.Lobby &&
                    _ready.Count == _participants.Count &&
                    _participants.Count >= _rules.MinPlayers)
                {
                    SetState(ActivityState.Countdown);
                }
            }
            else
            {
                _ready.Remove(clientId);
                // Any participant sending not-ready during Countdown returns everyone to Lobby,
                // even one who was never ready.
                if (State == ActivityState.Countdown)
                {
                    SetState(ActivityState.Lobby);
                }
            }
            return true;
        }

        /// <summary>Хост жмёт «в игру»: только из лобби и только на достаточном составе.</summary>
        public bool RequestStart()
        {
            // Unlike readiness, this skips the all-ready check and needs only MinPlayers
            // participants.
            if (State != ActivityState.Lobby || _participants.Count < _rules.MinPlayers)
            {
                return false;
            }
            SetState(ActivityState.Countdown);
            return true;
        }

        public bool Finish(ActivityStopReason reason)
        {
            // Only a running activity can finish, so a late TimeUp or a second call is ignored and
            // the first reason stays.
            if (State != ActivityState.Running)
            {
                return false;
            }
            LastStopReason = reason;
            SetState(ActivityState.Results);
            return true;
        }

        public void Cancel()
        {
            if (State == ActivityState.Idle)
            {
                return;
            }
            // Only a cancelled run records a reason; cancelling Lobby, Countdown or Results leaves
            // LastStopReason unchanged.
            if (State == ActivityState.Running)
            {
                LastStopReason = ActivityStopReason.Cancelled;
            }
            SetState(ActivityState.Idle);
        }

        /// <summary>Время внутри состояния: фазы переключаются сами, без участия сети.</summary>
        public void Tick(float deltaTime)
        {
            // Idle keeps TimeInState at 0; Lobby accumulates time but never advances on its own.
            if (State == ActivityState.Idle)
            {
                return;
            }
            TimeInState += deltaTime;

            switch (State)
            {
                case ActivityState.Countdown:
                    if (TimeInState >= _rules.CountdownTime)
                    {
                        SetState(ActivityState.Running);
                    }
                    break;
                case ActivityState.Running:
                    // A MaxDuration of 0 or less means the run ends only through Finish, Leave or
                    // Cancel.
                    if (_rules.MaxDuration > 0f && TimeInState >= _rules.MaxDuration)
                    {
                        Finish(ActivityStopReason.TimeUp);
                    }
                    break;
                case ActivityState.Results:
                    // The Count > 0 guard keeps an empty roster from counting as a unanimous vote.
                    // An empty roster happens, for example, after everyone left a run, and that
                    // case waits out ResultsTime.
                    bool rematchFull = _rematch.Count > 0 && _rematch.Count == _participants.Count;
                    if (TimeInState >= _rules.ResultsTime || rematchFull)
                    {
                        StartRematchOrClose();
                    }
                    break;
            }
        }

        /// <summary>
        /// Решает, что после результатов: сразу играть по новой с теми, кто нажал «ещё раз»,
        /// или закрыться. Если желающих меньше минимума — они возвращаются в лобби готовыми.
        /// </summary>
        private void StartRematchOrClose()
        {
            // Copied first because leaving Results through SetState clears _rematch.
            var voters = _rematch.ToArray();
            if (voters.Length > 0 && voters.Length >= _rules.MinPlayers)
            {
                // Non-voters are dropped and voters are marked ready; entering Countdown keeps
                // those flags.
                _participants.RemoveAll(id => Array.IndexOf(voters, id) < 0);
                _ready.Clear();
                foreach (int id in voters)
                {
                    _ready.Add(id);
                }
                SetState(ActivityState.Countdown);
                return;
            }
            // With too few voters the activity closes and empties, and then the voters rejoin.
            // Example with MinPlayers 2 and one voter: Join reopens the lobby and SetReady makes 1
            // of 1 ready, but 1 is below the minimum, so the activity stays in Lobby.
            SetState(ActivityState.Idle);
            // После Idle список очищен: желающие снова входят в лобби и сразу готовы.
            foreach (int id in voters)
            {
                Join(id);
            }
            foreach (int id in voters)
            {
                SetReady(id, true);
            }
        }

        private void SetState(ActivityState next)
        {
            var previous = State;
            // A same-state request raises no event and lets the phase clock keep running.
            if (previous == next)
            {
                return;
            }
            State = next;
            TimeInState = 0f;
            if (previous == ActivityState.Results)
            {
                _rematch.Clear();
            }
            // Readiness never carries into a fresh lobby or into the run itself.
            if (next == ActivityState.Lobby || next == ActivityState.Running)
            {
                _ready.Clear();
            }
            if (next == ActivityState.Running)
            {
                LastStopReason = ActivityStopReason.None;
            }
            StateChanged?.Invoke(previous, next);
            if (next == ActivityState.Idle)
            {
                _participants.Clear();
                _ready.Clear();
            }
        }
    }
}
