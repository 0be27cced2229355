namespace MineRex.Activities
{
    /// <summary>
    /// Активность, которую запускает раннер. Серверная логика.
    /// </summary>
    public interface IActivity
    {
        string Id { get; }

        /// <summary>
        /// The context is valid from this call until ServerStop; the implementation may keep it for
        /// its ticks.
        /// </summary>
        void ServerStart(ActivityContext context);
        void ServerTick(float deltaTime);

        /// <summary>Участник вышел посреди игры.</summary>
        void ServerParticipantLeft(int clientId);

        /// <summary>
        /// Остановить активность. После ServerStop контекст больше не используется:
        /// тот же IActivity можно запустить заново через ServerStart.
        /// </summary>
        void ServerStop(ActivityStopReason reason);
    }

    /// <summary>
    /// Сложность забега, которую можно переключать.
    /// </summary>
    public interface IActivityDifficulty
    {
        int Difficulty { get; }

        /// <summary>Можно ли переключать прямо сейчас.</summary>
        bool CanChangeDifficulty { get; }
        bool IsServerInitialized { get; }

        /// <summary>Переключить сложность на следующую.</summary>
        void RequestCycleDifficulty();
    }

    /// <summary>
    /// Активность со своей сценой-ареной на время забега.
    /// </summary>
    public interface IActivitySceneArena
    {
        string ArenaScene { get; }
    }

    /// <summary>
    /// Текущая цель игрока в активности — одна строка для HUD.
    /// </summary>
    public interface IActivityObjective
    {
        bool HasCurrentObjective { get; }
        string CurrentObjective { get; }
    }

    /// <summary>
    /// Пошаговая самопроверка активности.
    /// </summary>
    public interface IActivityProbe
    {
        bool ProbeReady { get; }
        bool ProbeComplete { get; }
        string ProbeState { get; }
        string ProbePosition { get; }
        /// <summary>
        /// Returns whether the given step was accepted; step meaning is defined by each
        /// implementation.
        /// </summary>
        bool ServerProbeStep(int step);
    }
}
