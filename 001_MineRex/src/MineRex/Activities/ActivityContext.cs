using System;
using System.Collections.Generic;
using MineRex.Networking;

namespace MineRex.Activities
{
    /// <summary>
    /// То, что массовка получает от комнаты: состав, правила, очки, способ закончить игру (32.1, § 4.1).
    /// </summary>
    public sealed class ActivityContext
    {
        private readonly Func<ActivityStopReason, bool> _finish;
        private readonly Func<int, IPlayerAvatar> _avatarOf;
        private readonly Func<int, bool> _eliminate;

        public ActivityContext(
            IReadOnlyList<int> participants,
            ActivityRules rules,
            Func<ActivityStopReason, bool> finish,
            ScoreBoard scores = null,
            Func<int, IPlayerAvatar> avatarOf = null,
            Func<int, bool> eliminate = null)
        {
            // The participant list is stored as given, not copied.
            Participants = participants;
            Rules = rules;
            _finish = finish;
            // With no board passed, the context gets its own empty one, so Scores is never null.
            Scores = scores ?? new ScoreBoard();
            _avatarOf = avatarOf;
            _eliminate = eliminate;
        }

        public IReadOnlyList<int> Participants { get; }

        public ActivityRules Rules { get; }

        /// <summary>Очки игроков за этот матч: массовка начисляет, комната пишет в итоги.</summary>
        public ScoreBoard Scores { get; }

        /// <summary>СЕРВЕР (Фаза 6.1): выбить участника из матча.</summary>
        public bool Eliminate(int clientId)
        {
            // With no delegate given, elimination and finishing report false instead of throwing.
            return _eliminate != null && _eliminate(clientId);
        }

        /// <summary>Вызывать на сервере: закончить матч с указанной причиной.</summary>
        public bool Finish(ActivityStopReason reason = ActivityStopReason.Finished)
        {
            return _finish != null && _finish(reason);
        }

        /// <summary>Аватар участника на сервере; false — аватара нет.</summary>
        public bool TryGetAvatar(int clientId, out IPlayerAvatar avatar)
        {
            // The avatar is reported missing both when no lookup was given and when the lookup
            // returns null.
            avatar = _avatarOf != null ? _avatarOf(clientId) : null;
            return avatar != null;
        }
    }
}
