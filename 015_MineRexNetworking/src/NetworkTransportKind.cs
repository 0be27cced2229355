using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using UnityEngine;

namespace MineRex.Networking
{
    // FishNet 전송 종류.
    public enum NetworkTransportKind { Tugboat, Steam }
}
