/*
 * Decides whether a client may watch an activity, returning the first reason that blocks it, or
 * None if nothing does. It reads only the values passed in.
 */
namespace MineRex.Activities
{
    /// <summary>Почему нельзя стать наблюдателем.</summary>
    public enum SpectateBlock
    {
        None,
        NotRunning,
        IsParticipant,
        AlreadySpectating,
        Full,
        Elsewhere,
    }

    /// <summary>
    /// Правило присутствия «наблюдателем». Чистый класс без сети и сцен: помещается ли
    /// наблюдатель в этой партии.
    /// </summary>
    public static class SpectatorRules
    {
        public static SpectateBlock Check(
            ActivityState state,
            bool isParticipant,
            bool isSpectator,
            int spectators,
            int maxSpectators,
            bool busyElsewhere)
        {
            // Checks run in priority order: identity, then state, then other activity, then
            // capacity. A client who is both spectator and participant therefore gets
            // AlreadySpectating.
            if (isSpectator)
            {
                return SpectateBlock.AlreadySpectating;
            }
            if (isParticipant)
            {
                return SpectateBlock.IsParticipant;
            }
            if (state != ActivityState.Running)
            {
                return SpectateBlock.NotRunning;
            }
            if (busyElsewhere)
            {
                return SpectateBlock.Elsewhere;
            }
            // A maxSpectators of 0 or less always yields Full.
            return spectators < maxSpectators ? SpectateBlock.None : SpectateBlock.Full;
        }
    }
}
