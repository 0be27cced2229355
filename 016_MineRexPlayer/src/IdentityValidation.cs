using System;
using MineRex.Core;

namespace MineRex.Player
{
    /// <summary>
    /// What the server does with the identity a client claims: trust it, or reject it before the player can speak.
    ///
    /// Public so tests drive every rule without a connection to fake, and so the rejection reason is written down in one
    /// place.
    /// </summary>
    public static class IdentityValidation
    {
        public const string SteamPrefix = "steam:";

        /// <summary>Whether the client claims a Steam identity rather than a locally generated one.</summary>
        public static bool IsSteamClaim(string id)
        {
            return id != null && id.StartsWith(SteamPrefix);
        }

        /// <summary>
        /// The 64-bit Steam id a claim carries; false if the claim is not a well-formed Steam claim or the id is 0.
        /// </summary>
        public static bool TryParseSteamId(string id, out ulong steamId)
        {
            steamId = 0;
            if (!IsSteamClaim(id)) { return false; }

            // NumberStyles.None accepts digits only: no sign, spaces or separators. A value above
            // ulong.MaxValue fails to parse, and an id of 0 is refused.
            return ulong.TryParse(id.Substring(SteamPrefix.Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out steamId) && steamId != 0;
        }

        /// <summary>
        /// Whether a Steam claim belongs to the account on the other end of the connection — the case that matters.
        ///
        /// Without it any client could claim any Steam id and read what is keyed by that id. The connection address is
        /// read as the peer's 64-bit SteamID and compared with the claimed one.
        /// </summary>
        public static bool SteamMatchesAddress(string claimedId, string connectionAddress)
        {
            return TryParseSteamId(claimedId, out ulong claimed)
                && ulong.TryParse(connectionAddress, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out ulong actual)
                && claimed == actual;
        }

        /// <summary>Whether the peer is actually a Steam client — the precondition for verifying a Steam claim at all.</summary>
        public static bool IsSteamAddress(string connectionAddress)
        {
            // Any address that is not a plain non-zero integer counts as a non-Steam peer.
            return ulong.TryParse(connectionAddress, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out ulong steamId) && steamId != 0;
        }

        /// <summary>The verdict for one claim. <paramref name="boundToOther"/> is the caller's fact, not this file's.</summary>
        public static IdentityCheck Check(string claimedId, bool boundToOther, string connectionAddress)
        {
            // The order sets which reason is reported: malformed first, then taken by another
            // connection, then the Steam mismatch.
            if (!PlayerIdentity.IsValid(claimedId)) { return IdentityCheck.Invalid; }
            if (boundToOther) { return IdentityCheck.BoundToOtherConnection; }
            // A Steam claim is compared with the address only when the peer's address reads as a
            // Steam id.
            if (IsSteamClaim(claimedId) && IsSteamAddress(connectionAddress) && !SteamMatchesAddress(claimedId, connectionAddress))
            {
                return IdentityCheck.SteamMismatch;
            }

            return IdentityCheck.Accept;
        }
    }
}
