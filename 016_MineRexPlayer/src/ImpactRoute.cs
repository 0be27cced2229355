namespace MineRex.Player
{
    /// <summary>
    /// Куда направить пинок, прилетевший в тело.
    /// </summary>
    public enum ImpactRoute
    {
        /// <summary>Применяем тут.</summary>
        Local,

        /// <summary>Шлём владельцу тела.</summary>
        SendToOwner,

        /// <summary>Глушим.</summary>
        Ignore
    }
}
