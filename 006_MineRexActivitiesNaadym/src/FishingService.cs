/*
 * Runs the fishing round on the server and mirrors each player's state to that player alone. A
 * client asks to cast, hook, land or stop through ServerRpcs. The server keeps one Cast per client
 * id in _casts: it rolls the bite time on cast, the fish and weight on hook, and takes the fight's
 * result from the land request. Update moves casts from waiting to bite, drops those that missed
 * the hook window, whose owner disconnected, walked away or whose spot went out of season. Every
 * state change reaches the client through TargetStateRpc, which updates the Local* properties and
 * may raise LocalMessage.
 */
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Рыбалка: заброс → клёв → подсечка → бой → улов. Сервер решает время клёва, тип и вес рыбы;
    /// исход боя сообщает клиент. Состояние каждого рыбака отправляется только ему.
    /// </summary>
    public sealed class FishingService : NetworkBehaviour
    {
        /// <summary>
        /// None means not fishing, Waiting means cast and before the bite, Bite means the hook
        /// window is open, and Reeling means a fish is hooked.
        /// </summary>
        public const byte StateNone = 0, StateWaiting = 1, StateBite = 2, StateReeling = 3;

        /// <summary>
        /// Spots are identified by their index in this array.
        /// </summary>
        [SerializeField] private Transform[] _spots = System.Array.Empty<Transform>();

        [Tooltip("Место зимнее (лунка на льду, 12.3): работает только зимой; остальные (мостки) — только летом")]
        [SerializeField] private bool[] _winterSpots = System.Array.Empty<bool>();
        [SerializeField] private FishingConfig _config;

        /// <summary>
        /// Keyed by connection ClientId, so each client can have at most one cast at a time.
        /// </summary>
        private readonly Dictionary<int, Cast> _casts = new Dictionary<int, Cast>();
        private float _checkTimer;
        /// <summary>
        /// Extra seconds added to the hook window to absorb network delay.
        /// </summary>
        private const float LatencyAllowance = 0.2f;

        // ---- клиентское состояние ----
        public byte LocalState { get; private set; }
        /// <summary>
        /// -1 while not fishing, matching the spot TargetStateRpc sends with StateNone.
        /// </summary>
        public int LocalSpot { get; private set; } = -1;
        public float LocalDifficulty { get; private set; }

        public event System.Action<string> LocalMessage;

        public IReadOnlyList<Transform> Spots => _spots;
        public FishingConfig Config => _config;
        /// <summary>
        /// False before spawn, so the HUD and spot button do nothing until the object is live on
        /// the network.
        /// </summary>
        public bool IsNetworkSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        // ---- только для тестов ----
        internal void BiteNowForTests(int clientId)
        {
            if (_casts.TryGetValue(clientId, out Cast cast))
            {
                cast.BiteAt = Time.time;
            }
        }
        // ---- /только для тестов ----

        public void Configure(FishingConfig config, Transform[] spots)
        {
            _config = config;
            _spots = spots;
        }

        /// <summary>Сезоны: зимнее место (лунка) — ловить можно только зимой, остальные — только летом.</summary>
        public bool IsSpotActive(int spot)
        {
            // A spot is active when its winter flag matches the current season. With no season
            // service, isWinter is false, so only summer spots are active. For example, a winter
            // hole in summer gives true == false, which is inactive.
            bool winter = spot >= 0 && spot < _winterSpots.Length && _winterSpots[spot];
            bool isWinter = ServiceLocator.TryGet(out ISeasonService seasons) && seasons.IsWinter;
            return winter == isWinter;
        }

        public bool IsSpotBusy(int spot)
        {
            // Any cast counts, whether waiting, biting or reeling, so a spot stays taken until the
            // cast is removed.
            foreach (Cast cast in _casts.Values)
            {
                if (cast.Spot == spot)
                {
                    return true;
                }
            }

            return false;
        }

        public void RequestCast(int spot) => ServerCastRpc(spot);

        public void RequestHook() => ServerHookRpc();

        public void RequestLand(bool caught) => ServerLandRpc(caught);

        public void RequestStop() => ServerStopRpc();

        [ServerRpc(RequireOwnership = false)]
        private void ServerCastRpc(int spot, NetworkConnection caller = null)
        {
            // Rejects casts that are out of range, from a client already fishing, on a taken spot,
            // out of season, or too far from the spot.
            if (caller == null || spot < 0 || spot >= _spots.Length
                || _casts.ContainsKey(caller.ClientId) || IsSpotBusy(spot) || !IsSpotActive(spot) || !Near(caller, spot))
            {
                return;
            }

            // The bite time is fixed now but revealed only later, when Update sends StateBite.
            float wait = UnityEngine.Random.Range(_config.MinBite, _config.MaxBite);
            _casts[caller.ClientId] = new Cast { Spot = spot, BiteAt = Time.time + wait };
            TargetStateRpc(caller, StateWaiting, spot, 0f, string.Empty);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerHookRpc(NetworkConnection caller = null)
        {
            // Fish ≥ 0 means the fish is already hooked, so repeated hook presses are ignored.
            if (caller == null || !_casts.TryGetValue(caller.ClientId, out Cast cast) || cast.Fish >= 0)
            {
                return;
            }

            // Hooking before the bite ends the cast outright, and the player has to cast again.
            if (Time.time < cast.BiteAt)
            {
                _casts.Remove(caller.ClientId);
                TargetStateRpc(caller, StateNone, -1, 0f, "fishing.too_early");
                return;
            }

            // With BiteAt = 10 and HookWindow = 1, a hook is accepted up to time 11.2. After that,
            // the request is left for Update to resolve as missed.
            if (Time.time > cast.BiteAt + _config.HookWindow + LatencyAllowance)
            {
                // Запаздывание компенсирует Update (сорвётся там) — здесь молча игнорируем.
                return;
            }

            // The weight is rounded to one decimal. For example, 2.37 kg becomes 23.7, rounds to
            // 24, and ends as 2.4 kg.
            cast.Fish = FishingConfig.Pick(_config.Catch, UnityEngine.Random.value);
            FishingConfig.Fish fish = _config.Catch[cast.Fish];
            cast.Weight = Mathf.Round(UnityEngine.Random.Range(fish.MinKg, fish.MaxKg) * 10f) / 10f;
            // The fish's difficulty goes to the client, which uses it to build its ReelModel.
            TargetStateRpc(caller, StateReeling, cast.Spot, fish.Difficulty, string.Empty);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerLandRpc(bool caught, NetworkConnection caller = null)
        {
            // Land is accepted only after a successful hook.
            if (caller == null || !_casts.TryGetValue(caller.ClientId, out Cast cast) || cast.Fish < 0)
            {
                return;
            }

            // The cast is removed before replying, so the same fight cannot be landed twice.
            _casts.Remove(caller.ClientId);
            FishingConfig.Fish fish = _config.Catch[cast.Fish];

            if (!caught)
            {
                TargetStateRpc(caller, StateNone, -1, 0f, "fishing.snapped");
                return;
            }

            // Invariant culture keeps a dot separator in the chat text whatever the server's
            // locale.
            string weight = cast.Weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

            if (ServiceLocator.TryGet(out ITextChat chat))
            {
                // The chat line gets the player's name, a fish name key prefixed with '@', and the
                // formatted weight.
                chat.ServerSystem("fishing.caught", NameOf(caller.ClientId), "@fish." + fish.Id, weight);
            }

            TargetStateRpc(caller, StateNone, -1, 0f, "fishing.caught_self");
            Debug.Log($"[Fishing] #{caller.ClientId} поймал {fish.Id} {weight} кг.");
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerStopRpc(NetworkConnection caller = null)
        {
            // A reply is sent only when a cast actually existed.
            if (caller != null && _casts.Remove(caller.ClientId))
            {
                TargetStateRpc(caller, StateNone, -1, 0f, string.Empty);
            }
        }

        private void Update()
        {
            // Casts live only on the server, so this loop never runs on clients.
            if (_casts.Count == 0 || !IsServerInitialized)
            {
                return;
            }

            // Removals are collected and applied after iteration, because the dictionary cannot
            // change during foreach.
            List<int> drop = new List<int>();
            foreach (KeyValuePair<int, Cast> pair in _casts)
            {
                Cast cast = pair.Value;
                if (!ServerManager.Clients.TryGetValue(pair.Key, out NetworkConnection conn))
                {
                    drop.Add(pair.Key);
                    continue;
                }

                // Only unhooked casts are timed here. A hooked cast ends only through land, stop,
                // distance or season.
                if (cast.Fish < 0)
                {
                    // The bite is announced once. The cast is dropped as missed only after the
                    // client was told about the bite and the same deadline as ServerHookRpc has
                    // passed.
                    if (!cast.Notified && Time.time >= cast.BiteAt)
                    {
                        cast.Notified = true;
                        TargetStateRpc(conn, StateBite, cast.Spot, 0f, string.Empty);
                    }
                    else if (cast.Notified && Time.time > cast.BiteAt + _config.HookWindow + LatencyAllowance)
                    {
                        // Вовремя не подсеклось — рыба ушла. Только если клиент осведомлён о клёве.
                        drop.Add(pair.Key);
                        TargetStateRpc(conn, StateNone, -1, 0f, "fishing.missed");
                    }
                }
            }

            // Distance and season are checked only about every half second.
            _checkTimer += Time.deltaTime;
            if (_checkTimer > 0.5f)
            {
                _checkTimer = 0f;
                foreach (KeyValuePair<int, Cast> pair in _casts)
                {
                    if (!ServerManager.Clients.TryGetValue(pair.Key, out NetworkConnection conn))
                    {
                        continue;
                    }

                    if (!Near(conn, pair.Value.Spot))
                    {
                        drop.Add(pair.Key);
                        TargetStateRpc(conn, StateNone, -1, 0f, "fishing.walked_away");
                    }
                    else if (!IsSpotActive(pair.Value.Spot))
                    {
                        // The season is read again to choose the message: if it is now winter, the
                        // spot must have been a summer one.
                        bool winter = ServiceLocator.TryGet(out ISeasonService seasons) && seasons.IsWinter;
                        drop.Add(pair.Key);
                        TargetStateRpc(conn, StateNone, -1, 0f,
                            winter ? "fishing.season_winter" : "fishing.season_summer");
                    }
                }
            }

            // A client can land in drop twice, for example missed and walked away in the same
            // frame. The second removal does nothing.
            foreach (int clientId in drop)
            {
                _casts.Remove(clientId);
            }
        }

        private bool Near(NetworkConnection connection, int spot)
        {
            // Position is taken from the connection's first spawned object, and no avatar counts
            // as not near.
            IPlayerAvatar avatar = connection.FirstObject != null
                ? connection.FirstObject.GetComponent<IPlayerAvatar>()
                : null;
            return avatar != null && Vector3.Distance(avatar.Position, _spots[spot].position) <= _config.MaxSpotDistance;
        }

        private static string NameOf(int clientId)
        {
            // Falls back to "#" plus the id, for example "#7", when no session name is available.
            return ServiceLocator.TryGet(out PlayerSession session) && session.TryGet(clientId, out PlayerSessionEntry entry)
                && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name
                : "#" + clientId;
        }

        [TargetRpc]
        private void TargetStateRpc(NetworkConnection connection, byte state, int spot, float difficulty, string message)
        {
            // Runs on the target client only. An empty message updates state silently, as for
            // cast, bite and hook.
            LocalState = state;
            LocalSpot = spot;
            LocalDifficulty = difficulty;
            if (!string.IsNullOrEmpty(message))
            {
                LocalMessage?.Invoke(message);
            }
        }

        private sealed class Cast
        {
            public int Spot;
            public float BiteAt;
            public bool Notified;
            /// <summary>
            /// -1 means not hooked yet. Cast is a class, so changes made through a dictionary value
            /// persist.
            /// </summary>
            public int Fish = -1;
            public float Weight;
        }
    }
}
