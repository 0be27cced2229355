using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Подлянки викторины: люк под неверно ответившим, вентилятор на обычном вопросе,
    /// уезжающие кнопки, конфетти.
    ///
    /// Состояние подлянок сервер держит в FishNet-полях. Решения (что и когда открыть) —
    /// чистые статики (QuizTrapRules); живая часть сервера — в ServerUpdate.
    /// </summary>
    public sealed class QuizTraps : NetworkBehaviour
    {
        [SerializeField] private QuizActivity _activity;
        [SerializeField] private QuizTrapsConfig _config;
        // Верх сцены — дном рабочей ямы считается он (высота пола студии).
        [Tooltip("Верх сцены (высота пола студии)")] [SerializeField] private Transform _stageTop;
        // Люки под местами игроков — по индексу подиума.
        [Tooltip("Люки под местами игроков — по индексу подиума")] [SerializeField] private Collider[] _hatches = System.Array.Empty<Collider>();

        [Tooltip("Вентилятор: дует вдоль своей оси +Z")] [SerializeField] private Transform _fan;
        [SerializeField] private Transform _fanRotor;

        /// <summary>Только для теста: подменяет шанс вентилятора, не трогая конфиг.</summary>
        internal float FanChanceOverride { get; set; } = -1f;
        [SerializeField] private ParticleSystem _confetti;

        private NetworkObject _networkObject;

        // На сервере: время закрытия каждого люка и время с последнего порыва.
        private readonly float[] _closeAt = new float[8];
        private float _gustTimer;

        // Локальная копия уже применённого состояния люков (255 — применить при первом кадре).
        private byte _appliedHatches = 255;

        // Включить/выключить подлянки может только хост и только когда активность
        // разрешает менять настройки.
        public readonly SyncVar<bool> _enabled = new SyncVar<bool>(true);
        /// <summary>
        /// Bit p set means hatch under podium p is open.
        /// </summary>
        public readonly SyncVar<byte> _openHatches = new SyncVar<byte>(); // битовая маска местами
        public readonly SyncVar<bool> _fanActive = new SyncVar<bool>();
        public readonly SyncVar<bool> _buttonsMoving = new SyncVar<bool>();

        public bool TrapsEnabled => _enabled.Value;
        public bool FanActive => _fanActive.Value;

        public bool ButtonsMoving => _buttonsMoving.Value;

        public bool IsHatchOpen(int podium) => (_openHatches.Value & (1 << podium)) != 0;

        public override void Awake()
        {
            // NetworkObject — на том же объекте; без него синхронизация не заработает.
            _networkObject = GetComponent<NetworkObject>();
            // Without these the component disables itself and never subscribes.
            if (_activity == null || _config == null || _stageTop == null)
            {
                Debug.LogError($"[Activity] {name}: у подлянок не заданы активность, конфиг или верх сцены.", this);
                enabled = false;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _activity.ServerPhaseChanged += OnPhaseChanged;
            _activity.ServerAnswerJudged += OnAnswerJudged;
            // Кнопка работает, только пока игрок стоит у своего подиума, а не в яме под люком.
            _activity.ServerBuzzGate = CanBuzz;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _activity.ServerPhaseChanged -= OnPhaseChanged;
            _activity.ServerAnswerJudged -= OnAnswerJudged;
            _activity.ServerBuzzGate = null;
        }

        /// <summary>Включить/выключить все подлянки — для кнопки в зале. На сервере проверяет хоста и фазу активности.</summary>
        public void RequestToggle() => ServerToggleRpc();

        // Переключает только локальный клиент сервера (хост).
        [ServerRpc(RequireOwnership = false)]
        private void ServerToggleRpc(NetworkConnection caller = null)
        {
            // caller is null when not sent over the network, so such calls are ignored; only the
            // host may toggle.
            if (caller != null && caller.IsLocalClient && _activity.CanChangeOptions)
            {
                _enabled.Value = !_enabled.Value;
                Debug.Log("[Activity] quiz: подлянки " + (_enabled.Value ? "включены" : "выключены") + ".");
            }
        }

        // --- Решения по смене фазы -------------------------------------------

        private void OnPhaseChanged(QuizPhase previous, QuizPhase next)
        {
            var question = _activity.Game?.Question;
            // Fan and button rolls happen once per question, on entering Reading, not on
            // re-entering it.
            if (next == QuizPhase.Reading && previous != QuizPhase.Reading)
            {
                // Новый вопрос: бросок вентилятора и движение кнопок на весь вопрос.
                _fanActive.Value = QuizTrapRules.FanBlows(question, _enabled.Value && _config.FanEnabled,
                    FanChanceOverride >= 0f ? FanChanceOverride : _config.FanChance, Random.value);
                _buttonsMoving.Value = QuizTrapRules.ButtonsMove(question, _enabled.Value && _config.MovingButtonsEnabled,
                    _config.MovingPriceThreshold);
                _gustTimer = 0f;
                if (_fanActive.Value)
                    Debug.Log("[Activity] quiz: включился вентилятор.");
            }
            else if (next != QuizPhase.Reading && next != QuizPhase.Buzzing)
            {
                // Вопрос кончился — подлянки гаснут.
                _fanActive.Value = false;
                _buttonsMoving.Value = false;
            }

            // Игра не идёт или кончилась — все люки закрыты.
            if (next == QuizPhase.None || next == QuizPhase.Finished)
                _openHatches.Value = 0;
        }

        private void OnAnswerJudged(QuizAnswerResult result)
        {
            int seat = _activity.SeatOf(result.PlayerId);
            if (seat < 0)
                return;

            // seat is bounded by hatch count; a seat without a hatch just gets no trapdoor.
            if (QuizTrapRules.OpensHatch(result, _enabled.Value && _config.TrapdoorEnabled) && seat < _hatches.Length)
            {
                _openHatches.Value = (byte)(_openHatches.Value | (1 << seat));
                // The hatch closes only after this time and only once its pit is empty.
                _closeAt[seat] = Time.time + _config.HatchOpenTime;
                Debug.Log("[Activity] quiz: люк под " + QuizActivity.NameOf(result.PlayerId) + "!");
            }

            var game = _activity.Game;
            var round = game?.Round;
            // ThemeIndex below zero means no board question is selected, so confetti is skipped.
            if (round != null && game.ThemeIndex >= 0
                && QuizTrapRules.Confetti(result, round.Themes[game.ThemeIndex], game.Question,
                    _enabled.Value && _config.ConfettiEnabled))
            {
                var podium = _activity.Podiums[seat];
                ObserversConfetti(podium.transform.position + Vector3.up * 2f);
            }
        }

        /// <summary>Гейт кнопки от люка (хук QuizActivity.ServerBuzzGate): игрок не на своём подиуме — кнопки нет.</summary>
        private bool CanBuzz(int clientId)
        {
            // With traps or the trapdoor off, anyone may buzz regardless of position.
            if (!_enabled.Value || !_config.TrapdoorEnabled)
                return true;
            int seat = _activity.SeatOf(clientId);
            // An unseated player or one without an avatar cannot buzz.
            if (seat < 0 || !_activity.ServerTryGetAvatar(clientId, out var avatar))
                return false;
            var podium = _activity.Podiums[seat];
            return QuizTrapRules.AtPodium(avatar.Position, podium.Stand.position,
                _stageTop.position.y, _config.PodiumReach, _config.MinHeightAboveStage);
        }

        // --- Сервер: живая часть подлянок -----------------------------------

        private void ServerUpdate()
        {
            // Люки закрываются сами по таймеру; пока в яме кто-то есть — ждут.
            byte mask = _openHatches.Value;
            for (int p = 0; p < _hatches.Length; p++)
            {
                // An open hatch stays open while someone is in its pit so nobody gets trapped
                // under a closed lid.
                if ((mask & (1 << p)) != 0 && Time.time >= _closeAt[p] && !PitOccupied(p))
                    mask &= (byte)~(1 << p);
            }
            // Writes only on change to avoid extra sync traffic.
            if (mask != _openHatches.Value)
                _openHatches.Value = mask;

            // Порывы вентилятора: редкие толчки игрокам на местах.
            if (!_fanActive.Value || _fan == null)
                return;
            _gustTimer += Time.deltaTime;
            if (_gustTimer < _config.GustInterval)
                return;
            _gustTimer = 0f;
            // Empty seats hold negative ids and are skipped.
            foreach (int clientId in _activity.Seats)
            {
                if (clientId >= 0 && _activity.ServerTryGetAvatar(clientId, out var avatar))
                    ((Component)avatar).GetComponentInChildren<IImpactReceiver>()?.ReceiveImpact(_fan.forward * _config.GustImpulse);
            }
        }

        private bool PitOccupied(int podium)
        {
            if (_hatches[podium] == null)
                return false;
            var hatch = _hatches[podium].transform;
            // Pit half-size comes from the hatch's larger horizontal scale, so a non-square hatch
            // gets a square check area.
            float half = Mathf.Max(hatch.lossyScale.x, hatch.lossyScale.z) * 0.5f;
            foreach (int clientId in _activity.Seats)
            {
                if (clientId >= 0 && _activity.ServerTryGetAvatar(clientId, out var avatar)
                    && QuizTrapRules.InPit(avatar.Position, hatch.position, _stageTop.position.y, half))
                    return true;
            }
            return false;
        }

        // Выстрел конфетти у выигравшего подиума (видят все).
        [ObserversRpc]
        private void ObserversConfetti(Vector3 position)
        {
            if (_confetti == null)
                return;
            _confetti.transform.position = position;
            _confetti.Emit(_config.ConfettiCount);
        }

        // --- Клиент: отражение состояния ------------------------------------

        // Update работает только после спавна NetworkObject в сети.
        private bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        private void Update()
        {
            if (!IsNetworkSpawned)
                return;

            // On the host, server logic runs before applying state so changes show the same frame.
            if (IsServerInitialized)
                ServerUpdate();

            ApplyHatches();

            // Ротор вентилятора — только для наглядности, без синхронизации.
            if (_fanRotor != null && _fanActive.Value)
                _fanRotor.Rotate(0f, 0f, 720f * Time.deltaTime, Space.Self);

            // Кнопки: смещение по синусу от сетевого тика — у всех одинаково без
            // отдельной синхронизации.
            bool moving = _buttonsMoving.Value;
            // Network tick time is shared by all clients, so button offsets match without syncing
            // them.
            float time = (float)TimeManager.TicksToTime(TimeManager.Tick);
            var podiums = _activity.Podiums;
            for (int p = 0; p < podiums.Length; p++)
                podiums[p].SetButtonOffset(moving ? QuizTrapRules.ButtonOffset(time, p, _config.ButtonTravel, _config.ButtonFrequency) : 0f);
        }

        private void ApplyHatches()
        {
            byte mask = _openHatches.Value;
            // Renderer and collider toggles run only when the mask changes.
            if (mask == _appliedHatches)
                return;
            _appliedHatches = mask;
            for (int p = 0; p < _hatches.Length; p++)
            {
                if (_hatches[p] == null)
                    continue;
                bool open = (mask & (1 << p)) != 0;
                // Disabling the collider is what lets the player fall through.
                _hatches[p].enabled = !open; // открытый люк — без коллайдера и не виден
                if (_hatches[p].TryGetComponent<Renderer>(out var renderer))
                    renderer.enabled = !open;
            }
        }
    }
}
