// Stand-in for FishySteamworks, the Steam transport for FishNet (Steam peer-to-peer by SteamID).
// One Steam user listens once per process. A client reaches only this process's own Steam server:
// at a loopback address (the host's own client), or at the SteamID of this process's Steam user
// (another copy of the game here, a second NetworkManager); any other SteamID is another player's
// machine, which this single process cannot reach, so such a connect fails.
using FishNet.Transporting;
using Steamworks;

namespace FishySteamworks
{
    public sealed class FishySteamworks : Transport
    {
        internal override bool SameEndpoint(Transport other) => other is FishySteamworks;

        internal override bool Reaches(Transport server) => server is FishySteamworks && (IsLoopback(GetClientAddress())
            || SteamAPI.IsSteamRunning() && GetClientAddress() == SteamUser.GetSteamID().m_SteamID.ToString());

        internal override string DescribeEndpoint() => "the Steam peer-to-peer listener";
    }
}
