using System.Collections.Generic;
using MineRex.Vehicles;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>
    /// Толобы у «Приоры»: пока магнитола машины играет, а машина стоит рядом, они подходят к ней
    /// и садятся на свободные точки — в салон и на крышу. Когда музыка стихает, машина с толобом
    /// на крыше разгоняется или место занимает игрок — толоб выходит и встаёт рядом с машиной.
    ///
    /// Сервер ведёт толобов шагоходами (<see cref="CrowdWalker"/>), утяжеляет машину на массу
    /// едущих (<see cref="Vehicle.ServerSetExtraLoad"/>) и рассылает положение клиентам не чаще
    /// раза в 0.1 с. Клиент их только отрисовывает.
    /// </summary>
    public sealed class PrioraTolobs : NetworkBehaviour {
        /// <summary>Толоб не в машине.</summary>
        public const sbyte NotRiding = -1;

        /// <summary>
        /// Position is sent at most 10 times a second; between sends clients hold the last state.
        /// </summary>
        private const float BroadcastInterval = 0.1f;

        /// <summary>Как близко к месту у машины толоб должен подойти, чтобы сесть, м.</summary>
        private const float BoardDistance = 0.5f;

        [Tooltip("Толобы машины: где стоят в сцене — там и сидят")]
        [SerializeField] private Transform[] _tolobs = new Transform[0];
        [Tooltip("Куда садятся: точки на машине (сиденья пассажиров и крыша)")]
        [SerializeField] private Transform[] _ridePoints = new Transform[0];
        /// <summary>
        /// Indexed in parallel with _ridePoints; the lengths must match, otherwise ServerTick goes
        /// out of range.
        /// </summary>
        [Tooltip("Номер места машины для точки (−1 — крыша): занятое игроком место толоб не займёт")]
        [SerializeField] private int[] _rideSeats = new int[0];
        [SerializeField] private TolobCrowdConfig _config;
        [SerializeField] private Vehicle _car;
        [SerializeField] private CarRadio _radio;

        private NetworkObject _networkObject;
        private CrowdWalker[] _walkers = new CrowdWalker[0];
        private sbyte[] _riding = new sbyte[0];
        private float _broadcastTimer;
        /// <summary>
        /// -1 forces the first send, even for a zero load.
        /// </summary>
        private float _sentLoad = -1f;
        private bool _wasActive;

        private Vector3[] _shownPositions = new Vector3[0];
        private float[] _shownYaws = new float[0];
        private bool[] _shownSitting = new bool[0];
        private sbyte[] _shownRiding = new sbyte[0];

        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        /// <summary>Сколько толобов машины сейчас едут.</summary>
        public int RidingCount {
            get {
                int n = 0;
                foreach (var r in _riding) n += r >= 0 ? 1 : 0;
                return n;
            }
        }

        public IReadOnlyList<Transform> Tolobs => _tolobs;
        public IReadOnlyList<Transform> RidePoints => _ridePoints;

        public override void Awake() {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            int n = _tolobs.Length;
            _walkers = new CrowdWalker[n];
            _riding = new sbyte[n];
            _shownPositions = new Vector3[n];
            _shownYaws = new float[n];
            _shownSitting = new bool[n];
            _shownRiding = new sbyte[n];
            for (int i = 0; i < n; i++) {
                // Each home is the scene position, so someone who stepped out returns to his place
                // in the scene.
                _walkers[i] = new CrowdWalker(_tolobs[i].position, _tolobs[i].eulerAngles.y);
                _riding[i] = NotRiding;
                _shownRiding[i] = NotRiding;
                _shownPositions[i] = _tolobs[i].position;
                _shownYaws[i] = _tolobs[i].eulerAngles.y;
                _shownSitting[i] = true;
            }
        }

        private void Update() {
            // Only the server simulates; on a host both branches run in the same frame.
            if (IsNetworkSpawned && IsServerInitialized && _car != null && _radio != null
                && _config != null) ServerTick(Time.deltaTime);
            if (IsNetworkSpawned && IsClientInitialized) Show(Time.deltaTime);
        }

        private void ServerTick(float deltaTime) {
            // Музыка играет, машина стоит и она рядом — толобы идут садиться.
            float speed = _car.ServerSpeed;
            Vector3 car = _car.transform.position;
            // Under 1 (m/s by the call's name) the car is considered stopped; the radius is
            // measured from this object, not from the tolob.
            bool activity = _radio.IsPlaying && speed < 1f
                && Flat(car - transform.position) <= _config.CarGatherRadius;

            bool anyoneActive = false;
            for (int i = 0; i < _walkers.Length; i++) {
                var walker = _walkers[i];
                if (_riding[i] >= 0) {
                    sbyte point = _riding[i];
                    // A negative seat number means the roof; OccupantOf is asked only for real
                    // seats.
                    bool roof = _rideSeats[point] < 0;
                    // Музыка стихла, машина разогналась с толобом на крыше или место занял игрок — выходит рядом с машиной.
                    bool occupied = !roof && _car.OccupantOf(_rideSeats[point]) != -1;
                    if ((!_radio.IsPlaying || (roof && speed > _config.RoofFallSpeed)) || occupied) {
                        var side = _car.transform.right *
                            (_ridePoints[point].localPosition.x < 0f ? -1.8f : 1.8f);
                        var place = _ridePoints[point].position + side;
                        walker.Place(new Vector3(place.x, car.y, place.z),
                            _car.transform.eulerAngles.y);
                        // Without a goal he heads home; if the music still plays, he can pick a
                        // point again on the next tick.
                        walker.Goal = null;
                        _riding[i] = NotRiding;
                    } else
                        walker.Place(_ridePoints[point].position,
                            _car.transform.eulerAngles.y);
                    // Едущие и только что вышедшие всегда считаются движущимися.
                    anyoneActive = true;
                    continue;
                }
                if (activity && TryPickPoint(i, out var chosen)) {
                    var point = _ridePoints[chosen].position;
                    var side = _car.transform.right *
                        (_ridePoints[chosen].localPosition.x < 0f ? -1.4f : 1.4f);
                    var goal = new Vector3(point.x + side.x, car.y, point.z + side.z);
                    walker.Goal = goal;
                    // He boards the moment he is close, before this tick's step; the next tick
                    // fixes him to the point.
                    if (Flat(goal - walker.Position) <= BoardDistance) _riding[i] = (sbyte)chosen;
                } else
                    walker.Goal = null;
                walker.Step(deltaTime, _config.Speed);
                anyoneActive |= !walker.IsSitting;
            }

            // Машина тяжелеет на массу всех едущих толобов.
            float load = RidingCount * _config.RiderMass;
            // ServerSetExtraLoad is called only when the mass changes, not every frame.
            if (!Mathf.Approximately(load, _sentLoad)) {
                _sentLoad = load;
                _car.ServerSetExtraLoad(load);
            }

            // Пока кто-то движется (и ещё раз после остановки) — рассылка не чаще раза в BroadcastInterval.
            _broadcastTimer -= deltaTime;
            // _wasActive gives one more send after everyone stops, so clients receive the final
            // poses.
            if ((anyoneActive || _wasActive) && _broadcastTimer <= 0f) {
                _broadcastTimer = BroadcastInterval;
                Broadcast();
                _wasActive = anyoneActive;
            } else
                _wasActive |= anyoneActive;
        }

        /// <summary>Ближайшая к толобу свободная точка: место не занято игроком, на нём не едет другой
        /// толоб и к нему не идёт толоб с меньшим номером.</summary>
        private bool TryPickPoint(int tolob, out int point) {
            point = -1;
            float best = float.MaxValue;
            for (int p = 0; p < _ridePoints.Length; p++) {
                if (_rideSeats[p] >= 0 && _car.OccupantOf(_rideSeats[p]) != -1) continue;
                bool contended = false;
                for (int j = 0; j < _riding.Length; j++)
                    contended |= j != tolob && (_riding[j] == p || (_riding[j] < 0 && j < tolob && Claims(j) == p));
                float d = Flat(_ridePoints[p].position - _walkers[tolob].Position);
                if (!contended && d < best) {
                    best = d;
                    point = p;
                }
            }
            return point >= 0;
        }

        /// <summary>Точка, к которой идёт толоб: ближайшая к его цели в пределах 2.5 м; иначе <see cref="NotRiding"/>.</summary>
        private int Claims(int tolob) {
            var goal = _walkers[tolob].Goal;
            if (goal == null) return NotRiding;
            int point = NotRiding;
            // A goal sits 1.4 m from its point, so 2.5 m is enough to recognise it without
            // catching a neighbouring point.
            float safe = 2.5f;
            for (int p = 0; p < _ridePoints.Length; p++) {
                float d = Flat(_ridePoints[p].position - goal.Value);
                if (d < safe) {
                    safe = d;
                    point = p;
                }
            }
            return point;
        }

        private void Broadcast() {
            int n = _walkers.Length;
            var positions = new Vector3[n];
            var yaws = new float[n];
            var sitting = new bool[n];
            for (int i = 0; i < n; i++) {
                positions[i] = _walkers[i].Position;
                yaws[i] = _walkers[i].Yaw;
                // Riders are reported as sitting even though their walker is not at home.
                sitting[i] = _walkers[i].IsSitting || _riding[i] >= 0;
            }
            // The copy keeps the array sent from changing with later ticks.
            ObserversStateRpc(positions, yaws, sitting, (sbyte[])_riding.Clone());
        }

        private static float Flat(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;

        /// <summary>
        /// BufferLast gives a late-joining client the last state straight away.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ObserversStateRpc(Vector3[] positions, float[] yaws, bool[] sitting, sbyte[] riding,
            Channel channel = Channel.Unreliable) {
            // Extra elements are dropped if sizes differ between server and client.
            int shown = Mathf.Min(positions.Length, _shownPositions.Length);
            for (int i = 0; i < shown; i++) {
                _shownPositions[i] = positions[i];
                _shownYaws[i] = yaws[i];
                _shownSitting[i] = sitting[i];
                _shownRiding[i] = riding[i];
            }
        }

        private void Show(float deltaTime) {
            for (int i = 0; i < _tolobs.Length; i++) {
                sbyte point = _shownRiding[i];
                // A rider is drawn from his ride point locally, so he follows the car between
                // sends.
                if (point >= 0 && point < _ridePoints.Length && _tolobs[i] != null) {
                    _tolobs[i].SetPositionAndRotation(_ridePoints[point].position,
                        Quaternion.Euler(0f, _car.transform.eulerAngles.y, 0f));
                    TolobView.Show(_tolobs[i], _ridePoints[point].position,
                        _car.transform.eulerAngles.y, sitting: true, talking: false, deltaTime);
                } else
                    TolobView.Show(_tolobs[i], _shownPositions[i], _shownYaws[i],
                        _shownSitting[i], talking: false, deltaTime);
            }
        }
    }
}
