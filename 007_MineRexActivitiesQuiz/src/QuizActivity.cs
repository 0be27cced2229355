/*
 * Runs a networked buzzer quiz match. Only the server holds the QuizGame engine: it starts the
 * engine in ServerStart, advances it in ServerTick, and copies its state into SyncVars and
 * SyncLists through Mirror. Every client reads those fields in Update to draw the shared screen
 * and the podium plates. Player actions go from Request* methods to ServerRpcs, which check the
 * caller and call Mirror only when the engine accepts the action. Engine events set the phase
 * timer, the last-result string and the runner's scores. In host mode the host's own client
 * becomes presenter: it gets the correct answer once per question, judges answers and adjusts
 * scores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MineRex.Core;
using MineRex.Networking;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Телеигра-викторина по паку вопросов — сетевое ядро.
    ///
    /// Логика партии — в <see cref="QuizGame"/>, он есть только у сервера. Сервер запускает партию
    /// и раскладывает состояние движка по сетевым полям; каждый клиент по ним рисует общий экран
    /// и таблички подиумов (<see cref="Update"/>).
    ///
    /// Ход партии: выбор вопроса → (кот в мешке / аукцион) → чтение → кнопка → ответ → разбор;
    /// финал — выбывание тем, ставки, ответы всех и вердикт.
    ///
    /// Два режима. Автоматический — ответы проверяет движок. «Ведущий-игрок» — хост сидит за пультом
    /// (<see cref="_presenterPoint"/>), получает правильный ответ, судит ответы и правит счёт.
    /// </summary>
    public sealed class QuizActivity : NetworkBehaviour, IActivity
    {
        /// <summary>
        /// Identifier returned by Id and used as the prefix of every log line written here.
        /// </summary>
        public const string ActivityId = "quiz";

        /// <summary>Предельная длина ответа — он виден всем на общем экране.</summary>
        public const int MaxAnswerLength = 120;

        /// <summary>Предел одной ручной правки счёта ведущим.</summary>
        public const int MaxAdjust = 10000;

        /// <summary>
        /// Line separator used when the screen text joins finalist lines and status parts.
        /// </summary>
        private const string NL = "\n";

        /// <summary>
        /// Rules come from ToRules: OnStartServer reads only its mode, and ServerStart builds the
        /// full match rules from it. Awake logs an error when it is unassigned.
        /// </summary>
        [SerializeField] private QuizConfig _config;
        [Tooltip("Папка встроенного пака в StreamingAssets/Content/quiz")]
        [SerializeField] private string _packId = "claude.test-pack";
        /// <summary>
        /// Shared screen text. RefreshScreen does nothing while it is unassigned.
        /// </summary>
        [SerializeField] private TMP_Text _screen;
        [Tooltip("Место ведущего за пультом (режим «ведущий-игрок», 6.7)")]
        [SerializeField] private Transform _presenterPoint;
        /// <summary>
        /// Podium count caps how many participants get seats in ServerStart. A null entry is
        /// skipped when plates are refreshed.
        /// </summary>
        [SerializeField] private QuizPodium[] _podiums = Array.Empty<QuizPodium>();

        [Tooltip("Как часто обновлять экран и таблички у каждого, с")]
        [SerializeField][Min(0.02f)] private float _refreshInterval = 0.1f;

        // --- синхронизируемое состояние партии (пишет только сервер) ---

        public readonly SyncVar<QuizPhase> _phase = new();
        /// <summary>
        /// Server tick at which the current phase began. Together with _phaseDuration, it lets
        /// PhaseTimeLeft count down on every client without a timer being synced each frame.
        /// </summary>
        public readonly SyncVar<uint> _phaseStartTick = new();
        /// <summary>
        /// Length of the current phase window in seconds. Zero or less means no countdown, and
        /// PhaseTimeLeft then returns 0.
        /// </summary>
        public readonly SyncVar<float> _phaseDuration = new();

        /// <summary>
        /// Name of the current round; empty when the engine has no round.
        /// </summary>
        public readonly SyncVar<string> _roundName = new(string.Empty);
        /// <summary>Темы текущего раунда (у финала — пусто).</summary>
        public readonly SyncList<string> _themes = new();
        /// <summary>Клетки поля по порядку тем и вопросов; Played — уже сыграна.</summary>
        public readonly SyncList<QuizBoardCell> _cells = new();
        /// <summary>Игроки по местам, -1 — место пусто. Вошедший позже на площадь места не получает.</summary>
        public readonly SyncList<int> _seats = new();

        /// <summary>
        /// Client id of the player who chooses the next question. A value of -1 shows as a dash
        /// through NameOf.
        /// </summary>
        public readonly SyncVar<int> _chooser = new(-1);
        /// <summary>
        /// Client id of the current answerer. Its podium button gets the answering color, and in
        /// host mode only its answer text is stored.
        /// </summary>
        public readonly SyncVar<int> _answerer = new(-1);

        // --- текущий вопрос ---
        public readonly SyncVar<string> _header = new(string.Empty);
        /// <summary>
        /// Question text. It is non-empty only in phases for which ShowsQuestionText returns true.
        /// </summary>
        public readonly SyncVar<string> _questionText = new(string.Empty);
        /// <summary>
        /// Answer options of the current question; they are filled only when the text is shown and
        /// the question has options.
        /// </summary>
        public readonly SyncList<string> _options = new();
        /// <summary>
        /// Filled only once the engine reports the answer as revealed, so clients cannot read it
        /// earlier.
        /// </summary>
        public readonly SyncVar<string> _revealedAnswer = new(string.Empty);

        /// <summary>
        /// Client id whose turn it is to bid in the auction; -1 when there is no auction turn.
        /// </summary>
        public readonly SyncVar<int> _auctionTurn = new(-1);
        /// <summary>
        /// Current highest auction bid.
        /// </summary>
        public readonly SyncVar<int> _auctionBid = new();
        /// <summary>
        /// Current auction leader. At -1 the screen leaves out the leader's name in brackets.
        /// </summary>
        public readonly SyncVar<int> _auctionLeader = new(-1);

        /// <summary>
        /// Names of the final themes not yet removed; empty before the final-removal phase.
        /// </summary>
        public readonly SyncList<string> _finalThemes = new();
        /// <summary>
        /// Client ids of the finalists, copied in order from the engine.
        /// </summary>
        public readonly SyncList<int> _finalists = new();
        /// <summary>
        /// Client id whose turn it is to remove a final theme; -1 when there is none.
        /// </summary>
        public readonly SyncVar<int> _finalTurn = new(-1);

        /// <summary>Итог последнего вопроса — закодирован с разделителем (см. <see cref="EncodeResult"/>).</summary>
        public readonly SyncVar<string> _lastResult = new(string.Empty);

        // --- обн. 5: режим «ведущий-игрок» ---

        public readonly SyncVar<QuizMode> _mode = new();
        /// <summary>
        /// Client id of the presenter in host mode, otherwise -1. IsPresenter compares callers with
        /// it, so while it is -1 no judge or adjust RPC is accepted.
        /// </summary>
        public readonly SyncVar<int> _presenter = new(-1);

        /// <summary>Ответ отвечающего в режиме «ведущий-игрок» — по нему судит ведущий. Пустой — ещё не отвечал.</summary>
        public readonly SyncVar<string> _spokenAnswer = new(string.Empty);

        /// <summary>Строки ответов финалистов со ставками — для вердикта ведущего.</summary>
        public readonly SyncList<string> _finalAnswerLines = new();

        // --- Какой пак сыграть (только до старта) ---
        public readonly SyncVar<string> _packIdSync = new(string.Empty);

        /// <summary>Медиа текущего вопроса — пути внутри пака; пусто — нет.</summary>
        public readonly SyncVar<string> _imagePath = new(string.Empty);
        /// <summary>
        /// Audio path inside the pack for the current question. Like the image, it is set only
        /// while the question text is shown.
        /// </summary>
        public readonly SyncVar<string> _audioPath = new(string.Empty);

        /// <summary>Вопрос, ответ на который уже отправлен ведущему.</summary>
        private QuizQuestion _presenterQuestion;
        /// <summary>
        /// Pack picked before start. ServerStart loads this id. The title and the count only feed
        /// SelectedPackTitle. Select writes all three fields together.
        /// </summary>
        public readonly SyncVar<string> _selectedPack = new(string.Empty);
        public readonly SyncVar<string> _selectedTitle = new(string.Empty);
        public readonly SyncVar<int> _selectedCount = new();

        /// <summary>
        /// Cached in Awake; IsNetworkSpawned is built on it.
        /// </summary>
        private NetworkObject _networkObject;
        /// <summary>
        /// Runner on the same GameObject. It supplies the option-change state, results text and
        /// score ranking on every peer.
        /// </summary>
        private ActivityRunner _runner;
        /// <summary>
        /// Set by ServerStart and cleared by ServerStop. It is null on pure clients and before a
        /// match, so every use guards for null.
        /// </summary>
        private ActivityContext _context;
        /// <summary>
        /// Server-only engine, null outside a running match. Each ServerRpc returns early while it
        /// is null.
        /// </summary>
        private QuizGame _game;
        /// <summary>
        /// Accumulates frame time until it reaches _refreshInterval.
        /// </summary>
        private float _refreshTimer;

        public string Id => ActivityId;
        public QuizGame Game => _game;

        /// <summary>Фаза из сети — любому стенду, чтобы видеть, как идёт партия.</summary>
        public QuizPhase Phase => _phase.Value;

        /// <summary>
        /// Read-only views of the synced lists; they give the same data on the server and on
        /// clients.
        /// </summary>
        public IReadOnlyList<int> Seats => _seats;
        public IReadOnlyList<string> Themes => _themes;
        public IReadOnlyList<QuizBoardCell> Cells => _cells;
        public IReadOnlyList<string> Options => _options;
        public IReadOnlyList<string> FinalThemes => _finalThemes;
        public IReadOnlyList<int> Finalists => _finalists;

        /// <summary>
        /// Ids taken from synced fields; -1 means nobody holds that role.
        /// </summary>
        public int ChooserId => _chooser.Value;
        public int AnswererId => _answerer.Value;
        public int AuctionTurnId => _auctionTurn.Value;
        public int AuctionBid => _auctionBid.Value;
        public int AuctionLeaderId => _auctionLeader.Value;
        public int FinalTurnId => _finalTurn.Value;
        public string QuestionText => _questionText.Value;
        public string RevealedAnswer => _revealedAnswer.Value;
        public QuizPodium[] Podiums => _podiums;

        /// <summary>Правильный ответ текущего вопроса — приходит только ведущему.</summary>
        public string PresenterAnswer { get; private set; } = string.Empty;

        /// <summary>
        /// Raised on the server after each engine phase change, and once with None when ServerStop
        /// resets the activity.
        /// </summary>
        public event Action<QuizPhase, QuizPhase> ServerPhaseChanged;
        /// <summary>
        /// Raised on the server after a judged answer, once the runner score and the last result
        /// have been updated.
        /// </summary>
        public event Action<QuizAnswerResult> ServerAnswerJudged;

        /// <summary>Серверный фильтр: может ли игрок сейчас нажать кнопку.</summary>
        public Func<int, bool> ServerBuzzGate { get; set; }

        /// <summary>Серверный доступ к аватару игрока-участника.</summary>
        public bool ServerTryGetAvatar(int clientId, out IPlayerAvatar avatar)
        {
            // The out value must be assigned before the short-circuit, because TryGetAvatar is
            // never called while _context is null.
            avatar = null;
            return _context != null && _context.TryGetAvatar(clientId, out avatar);
        }

        /// <summary>Id пака, загруженного для текущей партии.</summary>
        public string PackId => _packIdSync.Value;

        /// <summary>Картинка текущего вопроса (путь внутри пака); пусто — нет.</summary>
        public string ImagePath => _imagePath.Value;

        public string AudioPath => _audioPath.Value;
        public string SelectedPackId => _selectedPack.Value;

        /// <summary>Что выбрано сыграть: название и число вопросов (пусто — паков нет вовсе).</summary>
        public string SelectedPackTitle => string.IsNullOrEmpty(_selectedTitle.Value) ? string.Empty : Loc.T("quiz.pack_title", _selectedTitle.Value, _selectedCount.Value);

        /// <summary>Результат — кто, верно ли, и как изменился счёт, с разделителем между полями.</summary>
        private const string ResultSeparator = "\x1f";

        /// <summary>
        /// Packs name, verdict flag and delta into one synced string. For example, "Игрок #3",
        /// correct, 200 gives those three fields with "1" in the middle. The invariant culture
        /// keeps the delta parseable on any client locale.
        /// </summary>
        private static string EncodeResult(string name, bool correct, int delta)
        {
            return string.Join(ResultSeparator, name, correct ? "1" : "0", delta.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Расшифровка итога для общего экрана.</summary>
        private static string FormatResult(string encoded)
        {
            // Splits on the single separator character. Anything other than exactly three parts
            // with an integer third part is shown unchanged, including a name that itself contains
            // the separator.
            var parts = string.IsNullOrEmpty(encoded) ? null : encoded.Split(ResultSeparator[0]);
            if (parts == null || parts.Length != 3 || !int.TryParse(parts[2], out var delta))
            {
                return encoded ?? string.Empty;
            }

            // A plus sign is added only for zero or positive deltas, while negative numbers carry
            // their own minus. For example, 0 shows as "+0" and -100 as "-100".
            var sign = delta >= 0 ? "+" : string.Empty;
            return Loc.T(parts[1] == "1" ? "quiz.screen.result_correct" : "quiz.screen.result_wrong", parts[0], $"{sign}{delta}");
        }

        /// <summary>Папка текущего пака — чтобы читать из неё медиа. Только сервер.</summary>
        public string ServerPackFolder => _game?.Pack?.Folder;
        public QuizMode Mode => _mode.Value;
        public int PresenterId => _presenter.Value;
        /// <summary>
        /// The check for a non-negative presenter stops an unspawned client, whose LocalClientId is
        /// -1, from matching "no presenter".
        /// </summary>
        public bool IsLocalPresenter => _presenter.Value >= 0 && _presenter.Value == LocalClientId;
        public string SpokenAnswer => _spokenAnswer.Value;
        public IReadOnlyList<string> FinalAnswerLines => _finalAnswerLines;

        /// <summary>До старта партии — пока её ещё настраивают.</summary>
        public bool CanChangeOptions => _runner != null && (_runner.State is ActivityState.Idle or ActivityState.Lobby or ActivityState.Countdown);

        // --- отображение ---

        private static string ChooserText => Loc.T("quiz.screen.chooser");
        /// <summary>
        /// Each of these texts goes through Loc.T on every access; none of them is cached.
        /// </summary>
        private static string ReadingText => Loc.T("quiz.screen.reading");
        private static string BuzzText => Loc.T("quiz.screen.buzz");
        private static string AnsweringText => Loc.T("quiz.screen.answering");
        private static string AnswerText => Loc.T("quiz.screen.answer");
        private static string CatText => Loc.T("quiz.screen.cat");
        private static string AuctionText => Loc.T("quiz.screen.auction");
        private static string FinalRemoveText => Loc.T("quiz.screen.final_remove");
        private static string FinalBetText => Loc.T("quiz.screen.final_bet");
        private static string FinalJudgingText => Loc.T("quiz.screen.final_judging");
        private static string FinishedText => Loc.T("quiz.screen.finished");
        private static string PackErrorText => Loc.T("quiz.screen.pack_error");
        private static string SpokenText => Loc.T("quiz.screen.spoken");
        private static string ImageHint => Loc.T("quiz.screen.image_hint");
        private static string AudioHint => Loc.T("quiz.screen.audio_hint");
        private static string ModeAutoText => Loc.T("quiz.mode.auto");
        private static string ModeHostText => Loc.T("quiz.mode.host");

        /// <summary>Название режима для показа.</summary>
        public static string DescribeMode(QuizMode mode)
        {
            // Any mode other than Host is shown as automatic.
            return mode == QuizMode.Host ? ModeHostText : ModeAutoText;
        }

        /// <summary>
        /// Checked before reading tick time, the local client id and seats, none of which are
        /// usable before spawn.
        /// </summary>
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        /// <summary>Сколько времени осталось у текущего окна, с — синхронизирован через тик.</summary>
        public float PhaseTimeLeft
        {
            get
            {
                // No countdown before spawn or when the phase has no duration.
                if (!IsNetworkSpawned || _phaseDuration.Value <= 0f)
                {
                    return 0f;
                }

                // The tick comes from the shared TimeManager, so every peer measures from the same
                // start tick.
                var tick = TimeManager.Tick;
                // Elapsed time is zero while the local tick has not yet passed the start tick. For
                // example, start tick 100, local tick 160, at 30 ticks per second, gives 2 s
                // elapsed; with a 10 s window, 8 s are left.
                var elapsed = tick > _phaseStartTick.Value ? (float)TimeManager.TicksToTime(tick - _phaseStartTick.Value) : 0f;

                // Clamped so an overrun phase shows zero instead of a negative time.
                return Mathf.Max(0f, _phaseDuration.Value - elapsed);
            }
        }

        /// <summary>
        /// Read from the runner's ranking, so it also works on clients, where _game is null.
        /// </summary>
        public int Score(int clientId) => ScoreOf(_runner, clientId);
        /// <summary>
        /// -1 when the client has no seat.
        /// </summary>
        public int SeatOf(int clientId) => _seats.IndexOf(clientId);

        /// <summary>Свой идентификатор клиента — именно он сравнивается с _presenter/_seats.</summary>
        public int LocalClientId => IsNetworkSpawned && IsClientInitialized && ClientManager.Connection is { } connection ? connection.ClientId : -1;

        /// <summary>Сидит ли локальный клиент на этом месте.</summary>
        public bool IsLocalSeat(int podium) => podium >= 0 && podium < _seats.Count && _seats[podium] == LocalClientId && LocalClientId >= 0;

        // --- клиент → сервер: действия игрока ---

        /// <summary>Нажатие кнопки на подиуме — сервер сам проверит, что место принадлежит нажавшему.</summary>
        public void RequestBuzz(int podium)
        {
            // The index travels as a byte, so values outside 0–255 wrap. The server accepts only
            // the podium whose seat holds the caller.
            ServerBuzzRpc((byte)podium);
        }

        /// <summary>
        /// Any client may call this. FishNet fills in the caller, and the seat check ties the press
        /// to that caller.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerBuzzRpc(byte podium, NetworkConnection caller = null)
        {
            // Rejects the press when there is no engine, no caller, a podium past the seat list,
            // or a seat held by someone else (an empty -1 seat included).
            if (_game == null || caller == null || podium >= _seats.Count || _seats[podium] != caller.ClientId)
            {
                return;
            }

            // Внешний фильтр может запретить нажатие этому игроку.
            if (ServerBuzzGate != null && !ServerBuzzGate(caller.ClientId))
            {
                return;
            }

            // Phase is captured before Buzz because a successful press changes it; only a refused
            // press during the reading of a normal question counts as a false start.
            var reading = _game.Phase == QuizPhase.Reading && _game.Question.Type == QuizQuestionType.Normal;
            // Buzz returns true only for an accepted press.
            if (_game.Buzz(caller.ClientId))
            {
                Debug.Log($"[Activity] {Id}: первым нажал {NameOf(caller.ClientId)}.");
            }
            else if (reading)
            {
                // Фальстарт — сообщаем нажавшему, на сколько он заблокирован.
                Debug.Log($"[Activity] {Id}: фальстарт — {NameOf(caller.ClientId)}.");
                // Sent only to the caller, with the lockout length from the rules in seconds.
                TargetFalseStart(caller, _game.Rules.FalseStartLockout);
            }

            // Unlike the other action RPCs, this one calls Mirror whether or not the engine
            // accepted the press.
            Mirror();
        }

        /// <summary>До какого момента (Time.time) у локального игрока идёт блокировка за фальстарт.</summary>
        public float FalseStartUntil { get; private set; }

        /// <summary>Только нажавшему: когда закончится его блокировка за фальстарт.</summary>
        [TargetRpc]
        private void TargetFalseStart(NetworkConnection connection, float lockout)
        {
            // Stored as a deadline on this client's Time.time, so it follows the local clock, not
            // the server tick.
            FalseStartUntil = Time.time + lockout;
        }

        public void RequestChoose(int theme, int question)
        {
            // Indices go as bytes. The engine's ChooseQuestion gets the caller id and decides
            // whether to accept.
            ServerChooseRpc((byte)theme, (byte)question);
        }

        public void RequestGiveCat(int targetClientId)
        {
            // The target is a client id, not a seat index.
            ServerGiveCatRpc(targetClientId);
        }

        public void RequestBid(int amount)
        {
            ServerBidRpc(amount);
        }

        public void RequestAllIn()
        {
            ServerAllInRpc();
        }

        public void RequestPass()
        {
            ServerPassRpc();
        }

        public void RequestAnswer(string answer)
        {
            // A null answer is turned into an empty string before it is sent.
            ServerAnswerRpc(answer ?? string.Empty);
        }

        public void RequestRemoveFinalTheme(int position)
        {
            // The position indexes the themes still left, not the pack's final themes. The server
            // maps it through FinalThemesLeft.
            ServerRemoveFinalThemeRpc((byte)position);
        }

        public void RequestFinalBet(int amount)
        {
            ServerFinalBetRpc(amount);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerChooseRpc(byte theme, byte question, NetworkConnection caller = null)
        {
            // The action RPCs follow one pattern: with no engine or no caller they do nothing, and
            // they call Mirror only when the engine method returns true.
            if (_game != null && caller != null && _game.ChooseQuestion(caller.ClientId, theme, question))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerGiveCatRpc(int target, NetworkConnection caller = null)
        {
            if (_game != null && caller != null && _game.GiveCat(caller.ClientId, target))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerBidRpc(int amount, NetworkConnection caller = null)
        {
            if (_game != null && caller != null && _game.Bid(caller.ClientId, amount))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerAllInRpc(NetworkConnection caller = null)
        {
            if (_game != null && caller != null && _game.AllIn(caller.ClientId))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerPassRpc(NetworkConnection caller = null)
        {
            if (_game != null && caller != null && _game.Pass(caller.ClientId))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerAnswerRpc(string answer, NetworkConnection caller = null)
        {
            if (_game == null || caller == null)
            {
                return;
            }

            // Слишком длинный ответ обрезается — он виден всем на общем экране.
            if (answer.Length > MaxAnswerLength)
            {
                answer = answer.Substring(0, MaxAnswerLength);
            }

            // In host mode, the engine does not check answers during Answering. The text goes to
            // the synced spoken answer, and the presenter's Judge call decides. Final answers
            // still go to the engine.
            if (_game.Rules.Mode == QuizMode.Host && _game.Phase == QuizPhase.Answering)
            {
                // Ответ принимается только от отвечающего — судит ведущий.
                if (caller.ClientId == _game.AnswererId)
                {
                    // No Mirror call is needed because the SyncVar carries the update itself.
                    // Mirror clears it once the phase leaves Answering.
                    _spokenAnswer.Value = answer;
                }

                return;
            }

            // One RPC serves both kinds of answer: in FinalAnswering the answer goes to
            // FinalAnswer, in any other phase to SubmitAnswer.
            if (_game.Phase == QuizPhase.FinalAnswering ? _game.FinalAnswer(caller.ClientId, answer) : _game.SubmitAnswer(caller.ClientId, answer))
            {
                Debug.Log($"[Activity] {Id}: {NameOf(caller.ClientId)} ответил «{answer}».");
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerRemoveFinalThemeRpc(byte position, NetworkConnection caller = null)
        {
            // Bounds-checks the position against the themes still left, before it is used as an
            // index.
            if (_game == null || caller == null || position >= _game.FinalThemesLeft.Count)
            {
                return;
            }

            // Converts the list position into the pack's final-theme index that the engine
            // expects.
            if (_game.RemoveFinalTheme(caller.ClientId, _game.FinalThemesLeft[position]))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerFinalBetRpc(int amount, NetworkConnection caller = null)
        {
            if (_game != null && caller != null && _game.FinalBet(caller.ClientId, amount))
            {
                Mirror();
            }
        }

        // --- сервер: жизненный цикл ---

        public override void Awake()
        {
            // Both components are looked up on the same GameObject.
            _networkObject = GetComponent<NetworkObject>();
            _runner = GetComponent<ActivityRunner>();
            // This only logs. The component keeps running with the missing references.
            if (_config == null || _screen == null || _podiums.Length == 0)
            {
                Debug.LogError($"[Activity] {name}: у телеигры не заданы конфиг, экран или подиумы.", this);
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Defaults to automatic without a config. The host can toggle the mode later, until
            // the match starts.
            _mode.Value = _config != null ? _config.ToRules().Mode : QuizMode.Auto;
            var library = QuizPackLibrary.GetOrCreate();
            // Prefers the serialized pack id, then the library's first pack, and selects nothing
            // (empty fields) when the library is empty.
            Select(library.TryGet(_packId, out var chosen) ? chosen : library.Packs.Count > 0 ? library.Packs[0] : null);
        }

        /// <summary>Следующий пак — только до старта партии и на хосте.</summary>
        public void RequestNextPack()
        {
            ServerNextPackRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerNextPackRpc(NetworkConnection caller = null)
        {
            // Only the host's own client, the connection local to the server, may cycle packs, and
            // only while options can change.
            if (caller == null || !caller.IsLocalClient || !CanChangeOptions)
            {
                return;
            }

            var library = QuizPackLibrary.GetOrCreate();
            // Rescans first, so packs added since the last scan show up in the cycle.
            library.Rescan();
            var packs = library.Packs;
            if (packs.Count == 0)
            {
                Select(null);
                return;
            }

            // When the selected id is not found, index stays -1 and the modulo picks the first
            // pack. If the same id appears twice, the last match wins.
            var index = -1;
            for (var i = 0; i < packs.Count; i++)
            {
                if (packs[i].Id == _selectedPack.Value)
                {
                    index = i;
                }
            }

            // Wraps around. For example, with 3 packs and the current one at index 2, (2 + 1) % 3
            // = 0 selects the first.
            Select(packs[(index + 1) % packs.Count]);
            Debug.Log($"[Activity] {Id}: выбран пак «{_selectedTitle.Value}» ({_selectedPack.Value}).");
        }

        private void Select(QuizPackInfo pack)
        {
            // An empty id makes ServerStart fall back to _packId.
            _selectedPack.Value = pack != null ? pack.Id : string.Empty;
            _selectedTitle.Value = pack != null ? pack.Title : string.Empty;
            _selectedCount.Value = pack != null ? pack.QuestionCount : 0;
        }

        /// <summary>Сменить режим пульта — только до партии и на хосте.</summary>
        public void RequestToggleMode()
        {
            ServerToggleModeRpc();
        }

        // --- обн. 5: слова ведущего-игрока ---

        /// <summary>Вердикт ведущего по ответу отвечающего.</summary>
        public void RequestJudge(bool correct)
        {
            ServerJudgeRpc(correct);
        }

        /// <summary>Вердикт по письменному ответу одного финалиста.</summary>
        public void RequestJudgeFinal(int clientId, bool correct)
        {
            ServerJudgeFinalRpc(clientId, correct);
        }

        /// <summary>Ведущий поправляет счёт игрока (не больше <see cref="MaxAdjust"/> за раз).</summary>
        public void RequestAdjustScore(int clientId, int delta)
        {
            ServerAdjustScoreRpc(clientId, delta);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerToggleModeRpc(NetworkConnection caller = null)
        {
            if (caller != null && caller.IsLocalClient && CanChangeOptions)
            {
                // Flips between the two modes. Because ServerStart copies _mode into the rules,
                // the flip applies to the next match.
                _mode.Value = _mode.Value == QuizMode.Auto ? QuizMode.Host : QuizMode.Auto;
                Debug.Log($"[Activity] {Id}: режим — {DescribeMode(_mode.Value)}.");
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerJudgeRpc(bool correct, NetworkConnection caller = null)
        {
            // Accepted only from the presenter, and only when the engine takes the verdict.
            if (_game != null && IsPresenter(caller) && _game.Judge(correct))
            {
                Debug.Log($"[Activity] {Id}: ведущий — {(correct ? "верно" : "неверно")}.");
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerJudgeFinalRpc(int clientId, bool correct, NetworkConnection caller = null)
        {
            // The clientId names the finalist being judged; only the presenter's call counts.
            if (_game != null && IsPresenter(caller) && _game.JudgeFinal(clientId, correct))
            {
                Mirror();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerAdjustScoreRpc(int clientId, int delta, NetworkConnection caller = null)
        {
            // Refuses any delta above MaxAdjust in either direction, so ±10000 passes and 10001
            // fails. On success the engine's new total is copied into the runner's scores, which
            // the podium plates read. Mirror is not called.
            if (_game != null && IsPresenter(caller) && Mathf.Abs(delta) <= MaxAdjust && _game.AdjustScore(clientId, delta))
            {
                _context?.Scores.Set(clientId, _game.Score(clientId));
                Debug.Log($"[Activity] {Id}: ведущий поправил счёт {NameOf(clientId)} на {delta}.");
            }
        }

        /// <summary>Ответ ведущему — только ему.</summary>
        [TargetRpc]
        private void TargetPresenterAnswer(NetworkConnection connection, string answer)
        {
            // Stored only on the receiving client, the presenter's.
            PresenterAnswer = answer;
        }

        private bool IsPresenter(NetworkConnection caller)
        {
            // Always false while there is no presenter (-1).
            return caller != null && _presenter.Value >= 0 && caller.ClientId == _presenter.Value;
        }

        private void SendAnswerToPresenter(QuizQuestion question)
        {
            // Один раз за вопрос.
            if (ReferenceEquals(question, _presenterQuestion) || _presenter.Value < 0)
            {
                return;
            }

            // The question is remembered before the connection lookup. If the presenter's
            // connection is missing at that moment, this question is not sent again.
            _presenterQuestion = question;
            if (question == null || !ServerManager.Clients.TryGetValue(_presenter.Value, out var connection))
            {
                return;
            }

            // Засчитываемые варианты — в скобках после основного ответа.
            var answer = question.Accept != null && question.Accept.Count > 0 ? $"{question.Answer} ({string.Join(", ", question.Accept)})" : question.Answer;
            TargetPresenterAnswer(connection, answer);
        }

        /// <summary>Клиент хоста — тот, что работает в одном процессе с сервером.</summary>
        private int FindHostClientId()
        {
            // Returns the first connection local to the server. It returns -1 when there is none,
            // and host mode then has no presenter and seats every participant.
            foreach (var connection in ServerManager.Clients.Values)
            {
                if (connection.IsLocalClient)
                {
                    return connection.ClientId;
                }
            }

            return -1;
        }

        // --- серверный вход из ActivityRunner ---

        public void ServerStart(ActivityContext context)
        {
            // Kept for score updates, avatar lookups and finishing the run.
            _context = context;

            var problems = new List<string>();

            // Ничего не выбрано — берём встроенный пак.
            var packId = string.IsNullOrEmpty(_selectedPack.Value) ? _packId : _selectedPack.Value;
            // The problems list collects load errors for the log below.
            var pack = QuizPackLibrary.GetOrCreate().Load(packId, problems);

            if (pack == null)
            {
                Debug.LogError($"[Activity] {Id}: пак «{packId}» не загрузился:\n{string.Join("\n", problems)}", this);
                // On a failed load the runner is told to stop with an error, and the header keeps
                // the error text: it is set after the stop, which clears the header.
                context.Finish(ActivityStopReason.Error);
                _header.Value = PackErrorText;
                return;
            }

            // Rules are rebuilt from the config on every start. The synced mode overrides the
            // config's mode so that a toggle made before start applies.
            var rules = _config.ToRules();
            rules.Mode = _mode.Value;

            _presenter.Value = rules.Mode == QuizMode.Host ? FindHostClientId() : -1;
            // Reset so the first question of this match is sent to the presenter and a stale
            // answer is not shown.
            _presenterQuestion = null;
            PresenterAnswer = string.Empty;

            _seats.Clear();
            var players = new List<int>();
            foreach (var participantId in context.Participants)
            {
                // Participants beyond the podium count get no seat and are not added as players.
                if (_seats.Count >= _podiums.Length)
                {
                    break;
                }

                // The presenter keeps a seat slot marked -1, so seat indices follow participant
                // order. For example, participants 3, 5, 7 with presenter 5 give seats [3, -1, 7]
                // and players [3, 7].
                var asPlayer = participantId != _presenter.Value;
                _seats.Add(asPlayer ? participantId : -1);
                if (asPlayer)
                {
                    players.Add(participantId);
                }
            }

            // В режиме «ведущий-игрок» ведущего переносим за пульт.
            if (_presenter.Value >= 0 && _presenterPoint != null && context.TryGetAvatar(_presenter.Value, out var avatar))
            {
                avatar.ServerTeleport(_presenterPoint.position, _presenterPoint.rotation);
            }

            // _packIdSync — настоящий id загруженного пака.
            _packIdSync.Value = pack.Manifest.Id;
            // Зерно не задаём — жеребьёвка случайная.
            _game = new QuizGame(pack, rules, players, seed: 0);
            // Handlers are attached before Start, so events raised during Start are also handled.
            _game.PhaseChanged += OnGamePhaseChanged;
            _game.AnswerJudged += OnAnswerJudged;
            // Clears the previous match's result before the first question.
            _lastResult.Value = string.Empty;
            _game.Start();

            Debug.Log($"[Activity] {Id}: пак «{pack.Manifest.Title}», игроков {players.Count}, режим — {DescribeMode(rules.Mode)}.");
        }

        public void ServerTick(float deltaTime)
        {
            if (_game == null)
            {
                return;
            }

            // Mirror runs every server tick, but Set and the list helpers write only changed
            // values, so unchanged state sends nothing.
            _game.Tick(deltaTime);
            Mirror();

            // Партия кончилась — сообщаем ранеру.
            if (_game.Phase == QuizPhase.Finished)
            {
                // Called on every tick while the engine stays in Finished and _game is still set.
                _context.Finish(ActivityStopReason.Finished);
            }
        }

        public void ServerParticipantLeft(int clientId)
        {
            // The engine is told first. The seat becomes -1, so that plate goes blank while the
            // other seats keep their positions.
            _game?.PlayerLeft(clientId);
            var seat = _seats.IndexOf(clientId);
            if (seat >= 0)
            {
                _seats[seat] = -1;
            }
        }

        public void ServerStop(ActivityStopReason reason)
        {
            if (_game != null)
            {
                // Unsubscribed so the dropped engine can no longer call into this component.
                _game.PhaseChanged -= OnGamePhaseChanged;
                _game.AnswerJudged -= OnAnswerJudged;
                _game = null;
            }

            _context = null;
            // Clears the presenter, so judge and adjust RPCs are rejected until the next start.
            _presenter.Value = -1;
            _presenterQuestion = null;
            _spokenAnswer.Value = string.Empty;
            _finalAnswerLines.Clear();
            var previous = _phase.Value;
            // With phase None, DescribeScreenBody falls through to the header, results or idle
            // text.
            _phase.Value = QuizPhase.None;
            _phaseDuration.Value = 0f;
            ServerPhaseChanged?.Invoke(previous, QuizPhase.None);
            _seats.Clear();
            _header.Value = string.Empty;
            _questionText.Value = string.Empty;
            _revealedAnswer.Value = string.Empty;
            _imagePath.Value = string.Empty;
            _audioPath.Value = string.Empty;
            _options.Clear();
        }

        private void OnGamePhaseChanged(QuizPhase previous, QuizPhase next)
        {
            // Окно фазы отсчитывается у всех клиентов от одного синхронизированного тика.
            _phaseStartTick.Value = TimeManager.Tick;
            // The duration comes from the engine for the phase just entered.
            _phaseDuration.Value = _game.PhaseDuration;

            // Каждый новый вопрос начинается без итога предыдущего.
            if (next == QuizPhase.ChoosingQuestion)
            {
                _lastResult.Value = string.Empty;
            }

            // Mirror runs before ServerPhaseChanged is raised, so listeners see the synced fields
            // already updated.
            Mirror();

            // Only real changes are logged, but the event below is raised even when previous
            // equals next.
            if (previous != next)
            {
                Debug.Log($"[Activity] {Id}: {previous} → {next}");
            }

            ServerPhaseChanged?.Invoke(previous, next);
        }

        private void OnAnswerJudged(QuizAnswerResult result)
        {
            // Счёт игрока — в общий рейтинг активности.
            _context?.Scores.Set(result.PlayerId, result.Score);

            // The name is resolved on the server and stored in the encoded string, so clients do
            // not look it up.
            _lastResult.Value = EncodeResult(NameOf(result.PlayerId), result.Correct, result.Delta);
            Debug.Log($"[Activity] {Id}: {NameOf(result.PlayerId)}: {(result.Correct ? "верно" : "неверно")}, {result.Delta} (счёт {result.Score})");

            // Raised after the score and the result are stored.
            ServerAnswerJudged?.Invoke(result);
        }

        /// <summary>Раскладывает простое состояние <see cref="QuizGame"/> по сетевым полям.</summary>
        private void Mirror()
        {
            // A local copy so a single reference is used throughout this pass.
            var game = _game;
            if (game == null)
            {
                return;
            }

            // Set writes only when the value differs, so repeated Mirror calls do not mark fields
            // dirty.
            Set(_phase, game.Phase);
            Set(_chooser, game.ChooserId);
            Set(_answerer, game.AnswererId);
            Set(_auctionTurn, game.AuctionTurnId);
            Set(_auctionBid, game.AuctionBid);
            Set(_auctionLeader, game.AuctionLeaderId);
            Set(_finalTurn, game.FinalTurnId);

            var round = game.Round;
            Set(_roundName, round != null ? round.Name : string.Empty);

            MirrorBoard(game, round);

            var question = game.Question;

            // Текст вопроса — на экран только в фазах, где он нужен.
            var showText = question != null && ShowsQuestionText(game.Phase);
            // The header needs both a question and a round. It uses the name of the theme at the
            // engine's ThemeIndex.
            Set(_header, question != null && round != null ? QuizScreenText.Header(round.Themes[game.ThemeIndex].Name, question, round.IsFinal) : string.Empty);
            Set(_questionText, showText ? question.Text : string.Empty);
            // A null source clears the options list, so options disappear together with the text.
            SyncStrings(_options, showText && question.HasOptions ? question.Options : null);

            // Медиа — только вместе с текстом вопроса.
            Set(_imagePath, showText && !string.IsNullOrEmpty(question.Image) ? question.Image : string.Empty);
            Set(_audioPath, showText && !string.IsNullOrEmpty(question.Audio) ? question.Audio : string.Empty);

            // Ответ — только когда движок его раскрыл.
            Set(_revealedAnswer, question != null && game.IsAnswerRevealed ? question.Answer : string.Empty);

            // Правильный ответ — ведущему, один раз за вопрос.
            SendAnswerToPresenter(question);

            // Cleared outside Answering, so each answer turn starts blank and the screen shows the
            // waiting text until an answer arrives.
            if (game.Phase != QuizPhase.Answering)
            {
                Set(_spokenAnswer, string.Empty);
            }

            // Ответы финалистов со ставками — на вердикт и в разбор финала.
            var answerLines = new List<string>();
            // Built only in FinalJudging and in the final's ShowingAnswer. Otherwise it is empty,
            // which DescribeScreenBody uses to choose between finalist lines and the last result.
            if (game.Phase == QuizPhase.FinalJudging || (game.Phase == QuizPhase.ShowingAnswer && round is { IsFinal: true }))
            {
                foreach (var finalist in game.Finalists)
                {
                    // A missing answer shows as a dash. For example, "Игрок #4: Paris (500)" holds
                    // name, answer and bet.
                    answerLines.Add($"{NameOf(finalist)}: {game.FinalAnswerOf(finalist) ?? "—"} ({game.FinalBetOf(finalist)})");
                }
            }

            SyncStrings(_finalAnswerLines, answerLines);

            // Финал: темы, которые ещё не убраны.
            var finalThemes = new List<string>();
            // Compares enum values, so the list is filled in every phase declared at or after
            // FinalThemeRemoval.
            if (game.Phase >= QuizPhase.FinalThemeRemoval)
            {
                var final = game.Pack.Final;
                if (final != null)
                {
                    foreach (var index in game.FinalThemesLeft)
                    {
                        // FinalThemesLeft holds indices into the pack's final round themes.
                        finalThemes.Add(final.Themes[index].Name);
                    }
                }
            }

            SyncStrings(_finalThemes, finalThemes);
            // The finalist ids are copied whenever they differ.
            SyncInts(_finalists, game.Finalists);
        }

        /// <summary>Фазы, в которых на общем экране виден текст вопроса.</summary>
        private static bool ShowsQuestionText(QuizPhase phase)
        {
            // Reading phases are included, so clients see the text while it is being read.
            return phase == QuizPhase.Reading
                || phase == QuizPhase.Buzzing
                || phase == QuizPhase.Answering
                || phase == QuizPhase.ShowingAnswer
                || phase == QuizPhase.FinalReading
                || phase == QuizPhase.FinalAnswering
                || phase == QuizPhase.FinalJudging;
        }

        /// <summary>Темы и клетки поля текущего раунда с отметкой сыгранных.</summary>
        private void MirrorBoard(QuizGame game, QuizRound round)
        {
            var themes = new List<string>();
            var cells = new List<QuizBoardCell>();

            // У финального раунда поля нет.
            if (round != null && !round.IsFinal)
            {
                // Cells are added theme by theme, then question by question, matching the order
                // that the _cells summary describes.
                for (var t = 0; t < round.Themes.Count; t++)
                {
                    themes.Add(round.Themes[t].Name);

                    for (var q = 0; q < round.Themes[t].Questions.Count; q++)
                    {
                        // The byte fields hold theme and question indices up to 255.
                        cells.Add(new QuizBoardCell
                        {
                            Theme = (byte)t,
                            Question = (byte)q,
                            Price = round.Themes[t].Questions[q].Price,
                            Played = game.IsPlayed(t, q),
                        });
                    }
                }
            }

            SyncStrings(_themes, themes);

            // Синхронизируемый список нужно перестраивать целиком — проверяем, что он и так совпадает.
            var same = _cells.Count == cells.Count;
            for (var i = 0; same && i < cells.Count; i++)
            {
                // Compares all four fields, so a price or position change also triggers a rebuild.
                same = _cells[i].Played == cells[i].Played && _cells[i].Price == cells[i].Price && _cells[i].Theme == cells[i].Theme && _cells[i].Question == cells[i].Question;
            }

            if (same)
            {
                return;
            }

            // Rebuilt from scratch only when something differs.
            _cells.Clear();
            foreach (var cell in cells)
            {
                _cells.Add(cell);
            }
        }

        private static void Set<T>(SyncVar<T> field, T value)
        {
            // Writes only when the value changed, so an unchanged value causes no network update.
            if (!EqualityComparer<T>.Default.Equals(field.Value, value))
            {
                field.Value = value;
            }
        }

        /// <summary>Перезаписывает синхронизируемый список, только если он расходится с источником.</summary>
        private static void SyncStrings(SyncList<string> target, IReadOnlyList<string> source)
        {
            // A null source counts as empty, which clears the target.
            var count = source != null ? source.Count : 0;
            var same = target.Count == count;
            for (var i = 0; same && i < count; i++)
            {
                // Ordinal string equality decides whether a rebuild is needed.
                same = target[i] == source[i];
            }

            if (same)
            {
                return;
            }

            target.Clear();
            for (var i = 0; i < count; i++)
            {
                target.Add(source[i]);
            }
        }

        private static void SyncInts(SyncList<int> target, IReadOnlyList<int> source)
        {
            // Unlike SyncStrings, this needs a non-null source.
            var same = target.Count == source.Count;
            for (var i = 0; same && i < source.Count; i++)
            {
                same = target[i] == source[i];
            }

            if (same)
            {
                return;
            }

            target.Clear();
            foreach (var value in source)
            {
                target.Add(value);
            }
        }

        // --- клиент: общий экран и таблички ---

        private void Update()
        {
            // Runs on every peer, the server included, since it only reads synced fields.
            _refreshTimer += Time.deltaTime;
            if (_refreshTimer < _refreshInterval)
            {
                return;
            }

            // Reset to zero rather than reduced by the interval, so leftover time is dropped.
            _refreshTimer = 0f;

            RefreshScreen();
            RefreshPodiums();
        }

        private void RefreshScreen()
        {
            if (_screen == null)
            {
                return;
            }

            // An unspawned object shows the idle text, because the synced fields are not usable
            // yet.
            var text = IsNetworkSpawned ? DescribeScreen() : QuizScreenText.Idle;
            // Assigns only on change, so identical text is not set again on every refresh.
            if (_screen.text != text)
            {
                _screen.text = text;
            }
        }

        /// <summary>
        /// Текст экрана для текущей синхронизируемой фазы. Публичный — его могут показывать
        /// и другие экраны.
        /// </summary>
        public string DescribeScreen()
        {
            // Подсказки о медиа добавляются к тексту любой фазы.
            var suffix = string.Empty;

            // The media hints are appended after the body of any phase, at a smaller size.
            if (!string.IsNullOrEmpty(_imagePath.Value))
            {
                suffix += $"\n<size=55%>{ImageHint}</size>";
            }

            if (!string.IsNullOrEmpty(_audioPath.Value))
            {
                suffix += $"\n<size=55%>{AudioHint}</size>";
            }

            return DescribeScreenBody() + suffix;
        }

        private string DescribeScreenBody()
        {
            // Formatted once and used by the phases that show a timer.
            var seconds = ActivityBoard.FormatTime(PhaseTimeLeft);

            switch (_phase.Value)
            {
                case QuizPhase.ChoosingQuestion:
                    // The board comes first, followed by the chooser and the countdown on a
                    // smaller line.
                    return $"{QuizScreenText.Board(_roundName.Value, _themes, _cells)}\n<size=70%>{string.Format(ChooserText, NameOf(_chooser.Value))} · {seconds}</size>";
                case QuizPhase.CatTransfer:
                    return QuizScreenText.Question(_header.Value, string.Format(CatText, NameOf(_chooser.Value)), null, seconds);
                case QuizPhase.Auction:
                    // The leader's name in brackets appears only after someone has bid.
                    var leader = _auctionLeader.Value >= 0 ? $" ({NameOf(_auctionLeader.Value)})" : string.Empty;
                    return QuizScreenText.Question(_header.Value, string.Empty, null, $"{string.Format(AuctionText, _auctionBid.Value, leader, NameOf(_auctionTurn.Value))} · {seconds}");
                case QuizPhase.Reading:
                case QuizPhase.FinalReading:
                    // Reading phases show no countdown.
                    return QuizScreenText.Question(_header.Value, _questionText.Value, _options, ReadingText);
                case QuizPhase.Buzzing:
                    return QuizScreenText.Question(_header.Value, _questionText.Value, _options, string.Format(BuzzText, seconds));
                case QuizPhase.Answering:
                    // Shows the typed answer once one is stored; until then it shows who answers
                    // and the time left.
                    return QuizScreenText.Question(_header.Value, _questionText.Value, _options, string.IsNullOrEmpty(_spokenAnswer.Value) ? string.Format(AnsweringText, NameOf(_answerer.Value), seconds) : string.Format(SpokenText, NameOf(_answerer.Value), _spokenAnswer.Value, seconds));
                case QuizPhase.FinalAnswering:
                    return QuizScreenText.Question(_header.Value, _questionText.Value, _options, Loc.T("quiz.screen.all_write", seconds));
                case QuizPhase.FinalJudging:
                    return QuizScreenText.Question(_header.Value, _questionText.Value, _options, $"{FinalJudgingText}{NL}{string.Join(NL, _finalAnswerLines)}");
                case QuizPhase.ShowingAnswer:
                    // Finalist lines take precedence. Without them the decoded last result is
                    // shown, and nothing is shown when the result is empty.
                    return QuizScreenText.Question(_header.Value, _questionText.Value, null, $"{string.Format(AnswerText, _revealedAnswer.Value)}{(_finalAnswerLines.Count > 0 ? $"{NL}{string.Join(NL, _finalAnswerLines)}" : string.IsNullOrEmpty(_lastResult.Value) ? string.Empty : $"{NL}{FormatResult(_lastResult.Value)}")}");
                case QuizPhase.FinalThemeRemoval:
                    return $"{string.Format(FinalRemoveText, string.Join(" · ", _finalThemes), NameOf(_finalTurn.Value))} · {seconds}";
                case QuizPhase.FinalBetting:
                    // Shows the first theme still in the list, or an empty name when none is left.
                    return $"{string.Format(FinalBetText, _finalThemes.Count > 0 ? _finalThemes[0] : string.Empty, seconds)}";
                case QuizPhase.Finished:
                    return FinishedText;
            }

            // For unhandled phases such as None, the header is shown first. After a failed load it
            // holds the pack error text.
            if (!string.IsNullOrEmpty(_header.Value))
            {
                return _header.Value;
            }

            if (_runner != null && _runner.State == ActivityState.Results)
            {
                // After a match, the finish text is followed by the runner's winners text.
                return $"{FinishedText}{NL}<size=70%>{_runner.WinnersText}</size>";
            }

            // Otherwise the idle text is shown with the selected pack and the mode.
            return $"{QuizScreenText.Idle}{NL}<size=50%>{Loc.T("quiz.screen.idle_info", SelectedPackTitle, DescribeMode(_mode.Value))}</size>";
        }

        private void RefreshPodiums()
        {
            // Счёт берём у ранера: _game есть только у сервера.
            var runner = _runner;
            for (var podium = 0; podium < _podiums.Length; podium++)
            {
                var plate = _podiums[podium];
                if (plate == null)
                {
                    continue;
                }

                // A seat past the synced list, or an unspawned object, counts as empty.
                var clientId = IsNetworkSpawned && podium < _seats.Count ? _seats[podium] : -1;
                if (clientId < 0)
                {
                    plate.SetPlate(string.Empty);
                    plate.SetButtonColor(QuizColors.Empty);
                    continue;
                }

                // Each seated plate shows the player's name and the score from the runner.
                plate.SetPlate(QuizScreenText.Plate(NameOf(clientId), ScoreOf(runner, clientId)));
                plate.SetButtonColor(ButtonColor(clientId));
            }
        }

        private Color ButtonColor(int clientId)
        {
            switch (_phase.Value)
            {
                // Every seated button shows ready during Buzzing; the synced fields carry no
                // false-start lock.
                case QuizPhase.Buzzing:
                    return QuizColors.Ready;
                case QuizPhase.Answering:
                    // Only the answerer's button stands out; all others go idle.
                    return clientId == _answerer.Value ? QuizColors.Answering : QuizColors.Idle;
                case QuizPhase.Reading:
                    // Buttons show locked while the question is being read.
                    return QuizColors.Locked;
                default:
                    return QuizColors.Idle;
            }
        }

        /// <summary>Счёт — из рейтинга ранера; нет записи — ноль.</summary>
        private static int ScoreOf(ActivityRunner runner, int clientId)
        {
            if (runner == null)
            {
                return 0;
            }

            // Linear search through the ranking. The score is rounded to an integer for display.
            foreach (var entry in runner.Ranking)
            {
                if (entry.ClientId == clientId)
                {
                    return Mathf.RoundToInt(entry.Score);
                }
            }

            return 0;
        }

        public static string NameOf(int clientId)
        {
            // Negative ids stand for "nobody" and show as a dash.
            if (clientId < 0)
            {
                return "—";
            }

            // Falls back to a numbered label when there is no session service, no entry or an
            // empty name.
            return ServiceLocator.TryGet<PlayerSession>(out var session) && session.TryGet(clientId, out var entry) && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name
                : $"Игрок #{clientId}";
        }
    }
}
