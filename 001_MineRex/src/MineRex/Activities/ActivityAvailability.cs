/*
 * Holds pure checks that return localized refusal text, or null when the action is allowed. Inside
 * each check the conditions run in a fixed order, so the first one that fails decides the text the
 * player sees.
 */
using MineRex.Core;

namespace MineRex.Activities
{
    /// <summary>
    /// Четыре вопроса про активность (плавающая подсказка и зелёная кнопка сверяются с одними и теми же
    /// правилами): записаться, начать, можно ли зайти посмотреть, готов ли. Ответ — причина отказа или null.
    /// </summary>
    public static class ActivityAvailability
    {
        /// <summary>Причина, по которой нельзя записаться; null — можно.</summary>
        public static string JoinBlock(bool spawned, ActivityState state, int participants, int maxPlayers)
        {
            // The network check comes first, so an unspawned runner reports the network reason
            // whatever its state.
            if (!spawned)
            {
                return Loc.T("house.why.network");
            }
            if (state == ActivityState.Running)
            {
                return Loc.T("house.why.running");
            }
            // Full means participants >= maxPlayers. For example, max 4 with 4 signed up returns
            // the "full" text with 4 as its argument.
            return participants >= maxPlayers ? Loc.T("house.why.full", maxPlayers) : null;
        }

        /// <summary>Причина закрытого входа смотреть; null — можно.</summary>
        public static string SpectateText(SpectateBlock block, int maxSpectators)
        {
            // Any value not listed, including a future one, falls to the "already spectating"
            // text.
            switch (block)
            {
                case SpectateBlock.None:
                    return null;
                case SpectateBlock.NotRunning:
                    return Loc.T("house.why.spectate_later");
                case SpectateBlock.Full:
                    return Loc.T("house.why.spectate_full", maxSpectators);
                case SpectateBlock.Elsewhere:
                    return Loc.T("house.why.spectate_elsewhere");
                default:
                    return Loc.T("house.why.spectate_already");
            }
        }

        public static string ReadyBlock(ActivityState state)
        {
            // Readiness can change only while signing up or during the countdown.
            return state == ActivityState.Lobby || state == ActivityState.Countdown
                ? null
                : Loc.T("house.why.not_lobby");
        }

        public static string StartBlock(bool isHost, ActivityState state, int participants, int minPlayers)
        {
            // Non-hosts get the host-only text before any state is checked.
            if (!isHost)
            {
                return Loc.T("house.hostonly");
            }
            switch (state)
            {
                case ActivityState.Idle:
                    return Loc.T("house.why.nobody");
                case ActivityState.Countdown:
                    return Loc.T("house.why.counting");
                case ActivityState.Running:
                    return Loc.T("house.why.running");
                case ActivityState.Results:
                    return Loc.T("house.why.results");
                default:
                    // This branch covers Lobby and any state not listed above. For example, min 2
                    // with 1 participant returns the "min" text with 2 and 1 as its arguments.
                    return participants < minPlayers ? Loc.T("house.why.min", minPlayers, participants) : null;
            }
        }
    }
}
