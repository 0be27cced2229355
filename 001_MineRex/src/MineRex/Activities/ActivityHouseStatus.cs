/*
 * Maps an activity state to a short localized status. Lobby and Countdown also show participants
 * out of max. IsBusy treats only Running and Results as busy.
 */
using MineRex.Core;

namespace MineRex.Activities
{
    /// <summary>Короткий статус активности для табло корпуса и списка в доме.</summary>
    public static class ActivityHouseStatus
    {
        public static string Describe(ActivityState state, int participants, int maxPlayers)
        {
            switch (state)
            {
                case ActivityState.Lobby:
                    return Loc.T("house.status.lobby", participants, maxPlayers);
                case ActivityState.Countdown:
                    return Loc.T("house.status.countdown", participants, maxPlayers);
                case ActivityState.Running:
                    return Loc.T("house.status.running");
                case ActivityState.Results:
                    return Loc.T("house.status.results");
                default:
                    // Idle and any unlisted state show as free.
                    return Loc.T("house.status.free");
            }
        }

        public static bool IsBusy(ActivityState state)
        {
            // Countdown is not busy here, though ActivityGate still closes during it.
            return state == ActivityState.Running || state == ActivityState.Results;
        }
    }
}
