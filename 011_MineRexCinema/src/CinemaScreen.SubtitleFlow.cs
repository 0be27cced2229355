/*
 * Host check for server RPCs: a caller counts as host only when its connection is the local
 * client.
 */
using UnityEngine;

namespace MineRex.Cinema
{
    // Проверка хоста для серверных RPC.
    public sealed partial class CinemaScreen
    {
        #region управление

        private static bool IsHost(FishNet.Connection.NetworkConnection caller) => caller != null && caller.IsLocalClient;
        #endregion
    }
}
