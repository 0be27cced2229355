namespace MineRex.Player
{
    /// <summary>Исход одного удара.</summary>
    public enum HitResult : byte
    {
        /// <summary>Урон, но ещё не нокаут.</summary>
        Hurt = 0,

        /// <summary>
        /// These share numbers with FighterState: KnockedOut is 1 in both, and Killed matches Dead
        /// at 2.
        /// </summary>
        KnockedOut = 1,
        Killed = 2
    }

    /// <summary>Состояние бойца.</summary>
    public enum FighterState : byte
    {
        /// <summary>Жив.</summary>
        Fine = 0,

        /// <summary>Без сознания.</summary>
        KnockedOut = 1,

        /// <summary>Мёртв.</summary>
        Dead = 2
    }
}
