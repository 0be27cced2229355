/*
 * Outcome codes of a player identity check, with fixed numeric values.
 */
namespace MineRex.Player
{
    /// <summary>Итог проверки личности игрока.</summary>
    public enum IdentityCheck
    {
        Accept = 0,
        Invalid = 1,
        BoundToOtherConnection = 2,
        SteamMismatch = 3
    }
}
