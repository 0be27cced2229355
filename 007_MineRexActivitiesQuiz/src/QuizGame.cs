/*
 * Runs one quiz game as a state machine over integer player ids, with no engine or network code.
 * Commands such as ChooseQuestion, Buzz, SubmitAnswer or Judge, GiveCat, the auction calls and the
 * final-round calls are checked against the current phase and the acting player, and return false
 * when rejected. Every transition goes through SetPhase, which restarts PhaseTime and raises
 * PhaseChanged. Tick advances the clocks, and OnTimeout then makes the move for whoever stayed
 * silent. Normal rounds cycle from choosing through reading, buzzing or answering, to showing the
 * answer, until no question is left. Play then moves to the next non-final round or to the final,
 * and each graded answer raises AnswerJudged.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// "Своя игра" как чистый автомат. Без Unity и без сети: команды может слать
    /// сеть (QuizActivity), хост или, когда хоста нет, игроки напрямую
    /// (RULES.md, 6.5.3 — планшеты).
    /// </summary>
    public sealed class QuizGame
    {
        private readonly QuizPack _pack;
        private readonly QuizRules _rules;
        /// <summary>
        /// Used for automatic checking in SubmitAnswer, and in the final whenever the mode is not
        /// Host.
        /// </summary>
        private readonly IAnswerMatcher _matcher;
        /// <summary>
        /// Drives every random choice: the first chooser, timeout picks of question, cat receiver
        /// and final theme.
        /// </summary>
        private readonly Random _random;

        private readonly List<int> _players = new List<int>();
        private readonly Dictionary<int, int> _scores = new Dictionary<int, int>();
        /// <summary>
        /// Packed keys from Key(round, theme, question). The set is never cleared, and the round
        /// part keeps questions from different rounds apart.
        /// </summary>
        private readonly HashSet<long> _played = new HashSet<long>();

        /// <summary>
        /// Players who already answered the current normal question wrong and may not buzz for it
        /// again. It is cleared on every ChooseQuestion.
        /// </summary>
        private readonly HashSet<int> _tried = new HashSet<int>();
        /// <summary>
        /// Clock value until which a false-starter cannot buzz. Entries are overwritten rather than
        /// removed, and a lock is over once Clock reaches the stored value.
        /// </summary>
        private readonly Dictionary<int, float> _lockedUntil = new Dictionary<int, float>();

        // Аукцион.
        private readonly List<int> _auctionOrder = new List<int>();
        /// <summary>
        /// Players who passed in the current auction. They are skipped for turns, and nothing
        /// un-passes them until the next StartAuction.
        /// </summary>
        private readonly HashSet<int> _auctionPassed = new HashSet<int>();

        // Финал.
        private readonly List<int> _finalists = new List<int>();
        /// <summary>
        /// Indices into the final round's themes that are still in play. Removal stops when one is
        /// left.
        /// </summary>
        private readonly List<int> _finalThemesLeft = new List<int>();
        /// <summary>
        /// Finalists sorted by ascending score, then by seat. _finalTurn indexes this list modulo
        /// its count.
        /// </summary>
        private readonly List<int> _finalOrder = new List<int>();
        /// <summary>
        /// Bets, answers and verdicts are keyed by finalist. Once a dictionary's count reaches
        /// _finalists.Count, the final moves to its next step without waiting for the timer.
        /// </summary>
        private readonly Dictionary<int, int> _finalBets = new Dictionary<int, int>();
        private readonly Dictionary<int, string> _finalAnswers = new Dictionary<int, string>();
        private readonly Dictionary<int, bool> _finalVerdicts = new Dictionary<int, bool>();
        /// <summary>
        /// Grows by one per removed final theme and is only read modulo _finalOrder.Count, so it
        /// wraps around the order.
        /// </summary>
        private int _finalTurn;
        /// <summary>
        /// Set only when StartFinal actually plays a final. It makes AfterAnswerShown end the game
        /// instead of offering another question.
        /// </summary>
        private bool _inFinal;

        public QuizGame(QuizPack pack, QuizRules rules, IEnumerable<int> players,
            IAnswerMatcher matcher = null, int seed = 0)
        {
            _pack = pack ?? throw new ArgumentNullException(nameof(pack));
            // A null rules object falls back to a default QuizRules, which the default matcher
            // also receives.
            _rules = rules ?? new QuizRules();
            _matcher = matcher ?? new AnswerMatcher(_rules);
            // A seed of 0 means an unseeded Random; any other seed makes the random timeout
            // choices repeatable.
            _random = seed != 0 ? new Random(seed) : new Random();

            // Duplicate ids are skipped. Seating order is first appearance, and it later sets the
            // auction order and breaks score ties.
            foreach (int id in players)
            {
                if (!_scores.ContainsKey(id))
                {
                    _players.Add(id);
                    _scores[id] = 0;
                }
            }
        }

        /// <summary>Смена фазы. Игровая логика без имён: сообщение строит презентация.</summary>
        public event Action<QuizPhase, QuizPhase> PhaseChanged;

        /// <summary>Ответ оценён. Для Presentation/Футтера (чек/крестик по игроку).</summary>
        public event Action<QuizAnswerResult> AnswerJudged;

        public QuizRules Rules => _rules;

        public QuizPack Pack => _pack;

        public QuizPhase Phase { get; private set; }

        /// <summary>Сколько фаза уже идёт. Для таймеров у моста.</summary>
        public float PhaseTime { get; private set; }

        /// <summary>Положительная длительность фазы: по истечении наступает таймаут.</summary>
        public float PhaseDuration { get; private set; }

        /// <summary>Оставшееся в фазе время; 0, когда у фазы нет таймаута.</summary>
        public float PhaseTimeLeft => PhaseDuration > 0f ? Math.Max(0f, PhaseDuration - PhaseTime) : 0f;

        /// <summary>Общее игровое время; с ним сравниваются блокировки за фальстарт.</summary>
        public float Clock { get; private set; }

        public IReadOnlyList<int> Players => _players;

        public IReadOnlyDictionary<int, int> Scores => _scores;

        /// <summary>
        /// Stays -1 before Start, and again after StartFinal when the pack has no final round.
        /// </summary>
        public int RoundIndex { get; private set; } = -1;

        /// <summary>
        /// Null while RoundIndex is -1 or out of range, which makes Question and HasUnplayed treat
        /// the game as having no board.
        /// </summary>
        public QuizRound Round => RoundIndex >= 0 && RoundIndex < _pack.Rounds.Count
            ? _pack.Rounds[RoundIndex]
            : null;

        public int ChooserId { get; private set; } = -1;

        public int AnswererId { get; private set; } = -1;

        public int ThemeIndex { get; private set; } = -1;

        public int QuestionIndex { get; private set; } = -1;

        /// <summary>
        /// During the final, ThemeIndex is the one remaining final theme and QuestionIndex is 0, so
        /// this yields that theme's first question.
        /// </summary>
        public QuizQuestion Question =>
            Round != null && ThemeIndex >= 0 && QuestionIndex >= 0
                ? Round.Themes[ThemeIndex].Questions[QuestionIndex]
                : null;

        /// <summary>Текущая ставка: выбранный вопрос, аукцион или взятый кот.</summary>
        public int Stake { get; private set; }

        public bool IsAnswerRevealed => Phase == QuizPhase.ShowingAnswer || Phase == QuizPhase.Finished;

        public bool IsPlayed(int theme, int question)
        {
            // Checked against the current round only, because the round index is part of the key.
            return _played.Contains(Key(RoundIndex, theme, question));
        }

        public int Score(int playerId) => _scores.TryGetValue(playerId, out int value) ? value : 0;

        public int AuctionBid { get; private set; }

        public int AuctionTurnId { get; private set; } = -1;

        /// <summary>-1, если торговаться ещё не начали.</summary>
        public int AuctionLeaderId { get; private set; } = -1;

        public IReadOnlyList<int> Finalists => _finalists;

        public IReadOnlyList<int> FinalThemesLeft => _finalThemesLeft;

        /// <summary>Кто сейчас убирает тему финала. -1, когда не время.</summary>
        public int FinalTurnId =>
            Phase == QuizPhase.FinalThemeRemoval && _finalOrder.Count > 0
                ? _finalOrder[_finalTurn % _finalOrder.Count]
                : -1;

        public bool HasBet(int playerId) => _finalBets.ContainsKey(playerId);

        public bool HasFinalAnswer(int playerId) => _finalAnswers.ContainsKey(playerId);

        /// <summary>
        /// Старт игры из Setup. firstChooser — кто выбирает первым; если его нет
        /// среди игроков, выбирающий случайный. Без игроков игра сразу Finished.
        /// </summary>
        public void Start(int firstChooser = -1)
        {
            // Start works only once, from the initial None phase; later calls are ignored.
            if (Phase != QuizPhase.None)
            {
                return;
            }

            if (_players.Count == 0)
            {
                SetPhase(QuizPhase.Finished, 0f);
                return;
            }

            // An unknown or default firstChooser falls back to a random seat.
            ChooserId = _players.Contains(firstChooser)
                ? firstChooser
                : _players[_random.Next(_players.Count)];
            // NextNormalRound(-1) finds the first non-final round. If there is none,
            // StartRound(-1) goes straight to the final.
            StartRound(NextNormalRound(-1));
        }

        public void Tick(float deltaTime)
        {
            // Before Start and after Finished, neither clock advances and no timeout can fire.
            if (Phase == QuizPhase.None || Phase == QuizPhase.Finished)
            {
                return;
            }

            Clock += deltaTime;
            PhaseTime += deltaTime;
            // A zero duration never times out. At most one timeout runs per Tick, and any time
            // past the duration is dropped when the handler's SetPhase resets PhaseTime.
            if (PhaseDuration > 0f && PhaseTime >= PhaseDuration)
            {
                OnTimeout();
            }
        }

        // --- Команды ------------------------------------------------------------

        /// <summary>
        /// Таймаут фазы: за молчащего игрока решает автомат — случайный вопрос,
        /// случайный получатель кота, пас на аукционе, неверный ответ, случайная
        /// убираемая тема, ставка 1 в финале у тех, кто не поставил.
        /// </summary>
        private void OnTimeout()
        {
            switch (Phase)
            {
                case QuizPhase.ChoosingQuestion:
                    // Picks through ChooseQuestion on the chooser's behalf, so the same checks and
                    // phase routing apply.
                    ChooseRandomQuestion();
                    break;

                case QuizPhase.CatTransfer:
                    // If the chooser is the only player left, RandomOther returns the chooser, and
                    // GiveCat accepts that when one player remains.
                    GiveCat(ChooserId, RandomOther(ChooserId));
                    break;

                case QuizPhase.Auction:
                    // The silent turn holder is treated as passing, which also moves the auction
                    // on.
                    Pass(AuctionTurnId);
                    break;

                case QuizPhase.Reading:
                    // A normal question opens buzzing to everyone. Cat, auction and no-risk
                    // questions already have their answerer, so they go straight to Answering.
                    if (Question.Type == QuizQuestionType.Normal)
                    {
                        SetPhase(QuizPhase.Buzzing, _rules.BuzzTime);
                    }
                    else
                    {
                        SetPhase(QuizPhase.Answering, _rules.AnswerTime);
                    }

                    break;

                case QuizPhase.Buzzing:
                    // Nobody buzzed in time, so the answer is shown and no score changes.
                    ShowAnswer();
                    break;

                case QuizPhase.Answering:
                    // Running out of time counts as a wrong answer, so the stake is deducted
                    // unless the question is NoRisk.
                    Resolve(false);
                    break;

                case QuizPhase.ShowingAnswer:
                    AfterAnswerShown();
                    break;

                case QuizPhase.FinalThemeRemoval:
                    // Removes a random remaining theme on behalf of the player whose turn it is.
                    RemoveFinalTheme(FinalTurnId, _finalThemesLeft[_random.Next(_finalThemesLeft.Count)]);
                    break;

                case QuizPhase.FinalBetting:
                    // Finalists who did not bet in time are given a bet of 1.
                    foreach (int playerId in _finalists)
                    {
                        if (!_finalBets.ContainsKey(playerId))
                        {
                            _finalBets[playerId] = 1;
                        }
                    }

                    StartFinalQuestion();
                    break;

                case QuizPhase.FinalReading:
                    SetPhase(QuizPhase.FinalAnswering, _rules.FinalAnswerTime);
                    break;

                case QuizPhase.FinalAnswering:
                    EndFinalAnswers();
                    break;

                case QuizPhase.FinalJudging:
                    // Unjudged finalists have no verdict, and ApplyFinal counts a missing verdict
                    // as wrong.
                    ApplyFinal();
                    break;
            }
        }

        /// <summary>Выбор вопроса. ChoosingQuestion, выбирающий, не сыгранный.</summary>
        public bool ChooseQuestion(int playerId, int theme, int question)
        {
            // Rejects anything outside ChoosingQuestion, any caller other than the chooser,
            // indices outside the current round, and questions already played.
            if (Phase != QuizPhase.ChoosingQuestion || playerId != ChooserId
                || Round == null || theme < 0 || theme >= Round.Themes.Count
                || question < 0 || question >= Round.Themes[theme].Questions.Count
                || IsPlayed(theme, question))
            {
                return false;
            }

            // The question is marked played before routing, so cat, auction and no-risk questions
            // are used up as well.
            _played.Add(Key(RoundIndex, theme, question));
            ThemeIndex = theme;
            QuestionIndex = question;
            AnswererId = -1;
            // Wrong-answer history belongs to one question, so it resets here.
            _tried.Clear();

            QuizQuestion q = Question;
            switch (q.Type)
            {
                case QuizQuestionType.Cat:
                    // With a single player nobody can receive the cat, so the chooser answers it
                    // at the cat price.
                    if (_players.Count > 1)
                    {
                        SetPhase(QuizPhase.CatTransfer, _rules.CatTransferTime);
                    }
                    else
                    {
                        BeginSpecialAnswer(ChooserId, q.CatPrice);
                    }

                    break;

                case QuizQuestionType.Auction:
                    StartAuction();
                    break;

                case QuizQuestionType.NoRisk:
                    // The chooser answers a no-risk question at its price; Resolve pays double for
                    // a correct answer and nothing is deducted for a wrong one.
                    BeginSpecialAnswer(ChooserId, q.Price);
                    break;

                default:
                    // Normal questions take their price as the stake; Buzz sets it again when
                    // someone wins the button.
                    Stake = q.Price;
                    SetPhase(QuizPhase.Reading, _rules.ReadTime(q.Text));
                    break;
            }

            return true;
        }

        /// <summary>
        /// Кнопка игрока. При чтении обычного вопроса — фальстарт: кнопка
        /// блокируется на время FalseStartLockout. true — игрок получил право ответа.
        /// </summary>
        public bool Buzz(int playerId)
        {
            // Presses from ids not seated in the game are ignored.
            if (!_players.Contains(playerId))
            {
                return false;
            }

            // Any press while a normal question is being read is a false start. Example: at Clock
            // 12 with a lockout of 1, the player cannot buzz until Clock reaches 13, and each
            // further early press moves that point again. Presses while a special question is read
            // fall through to the check below and fail.
            if (Phase == QuizPhase.Reading && Question.Type == QuizQuestionType.Normal)
            {
                _lockedUntil[playerId] = Clock + _rules.FalseStartLockout;
                return false;
            }

            // Only in Buzzing, and only for a player who has not tried this question and is not
            // locked out.
            if (Phase != QuizPhase.Buzzing || _tried.Contains(playerId) || IsLockedOut(playerId))
            {
                return false;
            }

            // The first accepted press wins the right to answer, because the phase leaves Buzzing
            // at once.
            AnswererId = playerId;
            Stake = Question.Price;
            SetPhase(QuizPhase.Answering, _rules.AnswerTime);
            return true;
        }

        /// <summary>
        /// The comparison is strict, so a player whose lock ends exactly at the current Clock may
        /// buzz.
        /// </summary>
        public bool IsLockedOut(int playerId) => _lockedUntil.TryGetValue(playerId, out float until) && Clock < until;

        public bool HasTried(int playerId) => _tried.Contains(playerId);

        /// <summary>Сравнение с правильным на автомате (Interactive, 6.4).</summary>
        public bool SubmitAnswer(int playerId, string answer)
        {
            // Only the current answerer may submit, and only in Auto mode; Host mode goes through
            // Judge instead.
            if (Phase != QuizPhase.Answering || playerId != AnswererId || _rules.Mode != QuizMode.Auto)
            {
                return false;
            }

            Resolve(_matcher.IsCorrect(Question, answer));
            return true;
        }

        /// <summary>Маркер ведущего (Host, 6.5.3). false — не его сценарий.</summary>
        public bool Judge(bool correct)
        {
            // No player check: the verdict applies to whoever is the current AnswererId.
            if (Phase != QuizPhase.Answering || _rules.Mode != QuizMode.Host)
            {
                return false;
            }

            Resolve(correct);
            return true;
        }

        /// <summary>Поправить очки. Неизвестный игрок или законченная игра — false.</summary>
        public bool AdjustScore(int playerId, int delta)
        {
            // Allowed in every phase except Finished, including before Start, and the delta is not
            // bounded.
            if (!_scores.ContainsKey(playerId) || Phase == QuizPhase.Finished)
            {
                return false;
            }

            _scores[playerId] += delta;
            return true;
        }

        // --- Оценка --------------------------------------------------------------

        private void Resolve(bool correct)
        {
            QuizQuestion question = Question;
            int playerId = AnswererId;

            // NoRisk: верный ответ удваивает ставку, за неверный минуса нет.
            int delta;
            // Example: a normal question worth 200 gives +200 or -200. A no-risk question with
            // stake 300 gives +600 or 0. Cat and auction questions give plus or minus their stake.
            if (question.Type == QuizQuestionType.NoRisk)
            {
                delta = correct ? Stake * 2 : 0;
            }
            else
            {
                delta = correct ? Stake : -Stake;
            }

            _scores[playerId] += delta;
            // The event is raised before any phase change, so handlers still see the Answering
            // phase and the question.
            AnswerJudged?.Invoke(new QuizAnswerResult(playerId, correct, delta, _scores[playerId], question.Type, false));

            if (correct)
            {
                // A correct answerer becomes the next chooser.
                ChooserId = playerId;
                ShowAnswer();
                return;
            }

            AnswererId = -1;
            // Only normal questions reopen buzzing after a wrong answer; cat, auction and no-risk
            // questions end after their single answer.
            if (question.Type == QuizQuestionType.Normal)
            {
                _tried.Add(playerId);
                if (AnyoneCanBuzz())
                {
                    SetPhase(QuizPhase.Buzzing, _rules.BuzzTime);
                    return;
                }
            }

            ShowAnswer();
        }

        /// <summary>
        /// Lockouts are not considered here, only whether someone has not yet tried this question.
        /// </summary>
        private bool AnyoneCanBuzz()
        {
            foreach (int id in _players)
            {
                if (!_tried.Contains(id))
                {
                    return true;
                }
            }

            return false;
        }

        private void ShowAnswer()
        {
            // Clearing the answerer here keeps a revealed question from still naming someone as
            // answering.
            AnswererId = -1;
            SetPhase(QuizPhase.ShowingAnswer, _rules.ShowAnswerTime);
        }

        private void AfterAnswerShown()
        {
            // The final's answer has been shown, so the game is over.
            if (_inFinal)
            {
                SetPhase(QuizPhase.Finished, 0f);
                return;
            }

            ThemeIndex = -1;
            QuestionIndex = -1;
            Stake = 0;

            // While the round still has questions, the current chooser keeps the turn unless that
            // player has left.
            if (HasUnplayed())
            {
                EnsureChooser();
                SetPhase(QuizPhase.ChoosingQuestion, _rules.ChooseTime);
                return;
            }

            int next = NextNormalRound(RoundIndex);
            if (next >= 0)
            {
                // A new round is chosen from by the player with the lowest score.
                ChooserId = LowestScorePlayer();
                StartRound(next);
            }
            else
            {
                StartFinal();
            }
        }

        private void StartRound(int round)
        {
            RoundIndex = round;
            ThemeIndex = -1;
            QuestionIndex = -1;

            // A negative index means no normal round is left, so play moves to the final.
            if (round < 0)
            {
                StartFinal();
                return;
            }

            EnsureChooser();
            SetPhase(QuizPhase.ChoosingQuestion, _rules.ChooseTime);
        }

        /// <summary>
        /// Rounds marked IsFinal are skipped; the result is -1 when none follow.
        /// </summary>
        private int NextNormalRound(int after)
        {
            for (int i = after + 1; i < _pack.Rounds.Count; i++)
            {
                if (!_pack.Rounds[i].IsFinal)
                {
                    return i;
                }
            }

            return -1;
        }

        private bool HasUnplayed()
        {
            QuizRound round = Round;
            if (round == null)
            {
                return false;
            }

            for (int theme = 0; theme < round.Themes.Count; theme++)
            {
                var questions = round.Themes[theme].Questions;
                for (int question = 0; question < questions.Count; question++)
                {
                    if (!IsPlayed(theme, question))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void ChooseRandomQuestion()
        {
            // Collects every unplayed slot of the current round and picks one uniformly.
            var slots = new List<(int theme, int question)>();
            QuizRound round = Round;
            for (int theme = 0; theme < round.Themes.Count; theme++)
            {
                var questions = round.Themes[theme].Questions;
                for (int question = 0; question < questions.Count; question++)
                {
                    if (!IsPlayed(theme, question))
                    {
                        slots.Add((theme, question));
                    }
                }
            }

            var pick = slots[_random.Next(slots.Count)];
            // Called with the chooser's id so that ChooseQuestion's checks and routing apply
            // unchanged.
            ChooseQuestion(ChooserId, pick.theme, pick.question);
        }

        // --- Особые вопросы -------------------------------------------------

        /// <summary>Кот: передача выбирающему отвечать вместо себя; target обязан быть в игре.</summary>
        public bool GiveCat(int playerId, int targetId)
        {
            // The target must be a seated player other than the chooser, unless the chooser is the
            // only player left.
            if (Phase != QuizPhase.CatTransfer || playerId != ChooserId
                || !_players.Contains(targetId) || (targetId == ChooserId && _players.Count > 1))
            {
                return false;
            }

            BeginSpecialAnswer(targetId, Question.CatPrice);
            return true;
        }

        private void BeginSpecialAnswer(int answerer, int stake)
        {
            // The answerer and stake are fixed before reading starts, which is why a Reading
            // timeout goes straight to Answering for these questions.
            AnswererId = answerer;
            Stake = stake;
            SetPhase(QuizPhase.Reading, _rules.ReadTime(Question.Text));
        }

        private int RandomOther(int playerId)
        {
            var others = _players.FindAll(id => id != playerId);
            // Falls back to the given player when nobody else is seated.
            return others.Count > 0 ? others[_random.Next(others.Count)] : playerId;
        }

        /// <summary>Аукцион: ходят по кругу, начиная с выбирающего.</summary>
        private void StartAuction()
        {
            _auctionOrder.Clear();
            _auctionPassed.Clear();

            // If the chooser is not seated, IndexOf gives -1 and the order starts at seat 0.
            // Example: with seats [A, B, C, D] and chooser C, the order is C, D, A, B.
            int start = Math.Max(0, _players.IndexOf(ChooserId));
            for (int i = 0; i < _players.Count; i++)
            {
                _auctionOrder.Add(_players[(start + i) % _players.Count]);
            }

            AuctionBid = 0;
            AuctionLeaderId = -1;
            AuctionTurnId = _auctionOrder[0];
            SetPhase(QuizPhase.Auction, _rules.AuctionTurnTime);
        }

        /// <summary>Поставил базу или выше лидера. Ход, сумма, выше очков и базы.</summary>
        public bool Bid(int playerId, int amount)
        {
            // A bid must be at least the question's base price, above the current bid, and no more
            // than the bidder's own score. Example: with price 400, current bid 500 and score
            // 1000, 600 is accepted and 500 is not.
            if (Phase != QuizPhase.Auction || playerId != AuctionTurnId
                || amount < Question.Price || amount <= AuctionBid || amount > Score(playerId))
            {
                return false;
            }

            AuctionBid = amount;
            AuctionLeaderId = playerId;
            AdvanceAuction();
            return true;
        }

        /// <summary>Всё, что есть, но не меньше базы: с нуля и в минус допустимо.</summary>
        public bool AllIn(int playerId)
        {
            if (Phase != QuizPhase.Auction || playerId != AuctionTurnId)
            {
                return false;
            }

            // Example: with price 400, a score of -200 bids 400 and a score of 1200 bids 1200. It
            // is rejected when the amount does not beat the current bid.
            int amount = Math.Max(Score(playerId), Question.Price);
            if (amount <= AuctionBid)
            {
                return false;
            }

            AuctionBid = amount;
            AuctionLeaderId = playerId;
            AdvanceAuction();
            return true;
        }

        public bool Pass(int playerId)
        {
            if (Phase != QuizPhase.Auction || playerId != AuctionTurnId)
            {
                return false;
            }

            _auctionPassed.Add(playerId);
            AdvanceAuction();
            return true;
        }

        private void AdvanceAuction()
        {
            // Active players are those in the order who have not passed; the leader is among them.
            var active = _auctionOrder.FindAll(id => !_auctionPassed.Contains(id));
            if (active.Count == 0)
            {
                // If everyone passed, the chooser plays at the base price, or the first in order
                // if the chooser has left.
                EndAuction(_players.Contains(ChooserId) ? ChooserId : _auctionOrder[0], Question.Price);
                return;
            }

            // Example: with order [A, B, C], A bids 500 and B and C pass, so only A is active and
            // leads, and A answers for 500.
            if (active.Count == 1 && active[0] == AuctionLeaderId)
            {
                EndAuction(AuctionLeaderId, AuctionBid);
                return;
            }

            // По кругу до следующего не спасовавшего игрока, кроме лидера.
            int index = _auctionOrder.IndexOf(AuctionTurnId);
            // Walks forward from the current turn and wraps, skipping passed players and the
            // leader, who never bids against themselves.
            for (int step = 1; step <= _auctionOrder.Count; step++)
            {
                int id = _auctionOrder[(index + step) % _auctionOrder.Count];
                if (!_auctionPassed.Contains(id) && id != AuctionLeaderId)
                {
                    AuctionTurnId = id;
                    SetPhase(QuizPhase.Auction, _rules.AuctionTurnTime);
                    return;
                }
            }

            // Nobody else can move, so the leader wins at the current bid.
            EndAuction(AuctionLeaderId, AuctionBid);
        }

        private void EndAuction(int winner, int stake)
        {
            // The turn is cleared so that no player still appears to be bidding while the question
            // is read.
            AuctionTurnId = -1;
            BeginSpecialAnswer(winner, stake);
        }

        // --- Финал ------------------------------------------------------------

        private void StartFinal()
        {
            QuizRound final = _pack.Final;
            // RoundIndex becomes the final round's position, or -1 when the pack has none, which
            // leaves Round and Question null.
            RoundIndex = final != null ? _pack.Rounds.IndexOf(final) : -1;
            ThemeIndex = -1;
            QuestionIndex = -1;

            // Играют только заработавшие: в минус и на ноль не пускаем.
            _finalists.Clear();
            foreach (int id in _players)
            {
                // Only positive scores qualify; zero and negative scores sit out the final.
                if (_scores[id] > 0)
                {
                    _finalists.Add(id);
                }
            }

            // Without a final round or any qualifier, the game ends at once with no answer shown.
            if (final == null || _finalists.Count == 0)
            {
                SetPhase(QuizPhase.Finished, 0f);
                return;
            }

            _inFinal = true;
            _finalThemesLeft.Clear();
            for (int i = 0; i < final.Themes.Count; i++)
            {
                _finalThemesLeft.Add(i);
            }

            // Убирают от наименьшего счёта к наибольшему.
            _finalOrder.Clear();
            _finalOrder.AddRange(_finalists);
            // Sorted by ascending score, with ties broken by seat. Example: A 300, B 100 and C 300
            // seated A, B, C remove in the order B, A, C.
            _finalOrder.Sort((a, b) => _scores[a] != _scores[b]
                ? _scores[a].CompareTo(_scores[b])
                : _players.IndexOf(a).CompareTo(_players.IndexOf(b)));

            _finalTurn = 0;
            _finalBets.Clear();
            _finalAnswers.Clear();
            _finalVerdicts.Clear();

            // A final with a single theme skips removal and goes straight to betting.
            if (_finalThemesLeft.Count == 1)
            {
                StartFinalBetting();
            }
            else
            {
                SetPhase(QuizPhase.FinalThemeRemoval, _rules.FinalRemoveTime);
            }
        }

        /// <summary>Убрать тему из финала (6.2.4): ход убирающего; когда остаётся одна тема — ставки.</summary>
        public bool RemoveFinalTheme(int playerId, int theme)
        {
            if (Phase != QuizPhase.FinalThemeRemoval || playerId != FinalTurnId
                || !_finalThemesLeft.Contains(theme))
            {
                return false;
            }

            _finalThemesLeft.Remove(theme);
            // Removing down to the last theme goes straight to betting without advancing the turn.
            if (_finalThemesLeft.Count == 1)
            {
                StartFinalBetting();
                return true;
            }

            // The turn passes to the next finalist in the order, wrapping after the last one.
            _finalTurn++;
            SetPhase(QuizPhase.FinalThemeRemoval, _rules.FinalRemoveTime);
            return true;
        }

        private void StartFinalBetting()
        {
            // The last remaining theme and its first question become the final question.
            ThemeIndex = _finalThemesLeft[0];
            QuestionIndex = 0;
            SetPhase(QuizPhase.FinalBetting, _rules.FinalBetTime);
        }

        /// <summary>
        /// Ставка 1..свои очки (6.2.7); кто не успел до таймаута, ставит 1.
        /// Все поставили — сразу вопрос, не ждать окна до конца.
        /// </summary>
        public bool FinalBet(int playerId, int amount)
        {
            // A bet must be between 1 and the player's own score. A finalist may bet again before
            // everyone has bet, which overwrites the earlier bet.
            if (Phase != QuizPhase.FinalBetting || !_finalists.Contains(playerId)
                || amount < 1 || amount > Score(playerId))
            {
                return false;
            }

            _finalBets[playerId] = amount;
            // Once every finalist has bet, reading starts without waiting for the betting timer.
            if (_finalBets.Count >= _finalists.Count)
            {
                StartFinalQuestion();
            }

            return true;
        }

        public int FinalBetOf(int playerId) => _finalBets.TryGetValue(playerId, out int value) ? value : 0;

        private void StartFinalQuestion()
        {
            SetPhase(QuizPhase.FinalReading, _rules.ReadTime(Question.Text));
        }

        /// <summary>Ответ финалиста; false — не его время ответить.</summary>
        public bool FinalAnswer(int playerId, string answer)
        {
            if (Phase != QuizPhase.FinalAnswering || !_finalists.Contains(playerId))
            {
                return false;
            }

            // A null answer is stored as an empty string. A repeat submission overwrites the
            // earlier one and does not count twice.
            _finalAnswers[playerId] = answer ?? string.Empty;
            if (_finalAnswers.Count >= _finalists.Count)
            {
                EndFinalAnswers();
            }

            return true;
        }

        public string FinalAnswerOf(int playerId) =>
            _finalAnswers.TryGetValue(playerId, out string value) ? value : null;

        /// <summary>Открывшийся ответ: Interactive — сравнение на автомате, Host — приём ведущего.</summary>
        private void EndFinalAnswers()
        {
            // In Host mode verdicts come from JudgeFinal or the judging timeout; any other mode
            // checks the answers with the matcher right away.
            if (_rules.Mode == QuizMode.Host)
            {
                SetPhase(QuizPhase.FinalJudging, _rules.FinalJudgeTime);
                return;
            }

            foreach (int playerId in _finalists)
            {
                // A finalist without a stored answer is wrong.
                _finalVerdicts[playerId] = _finalAnswers.TryGetValue(playerId, out string answer)
                    && _matcher.IsCorrect(Question, answer);
            }

            ApplyFinal();
        }

        /// <summary>Решение ведущего по финалисту (6.2.8); когда все решены — подсчёт и результат.</summary>
        public bool JudgeFinal(int playerId, bool correct)
        {
            if (Phase != QuizPhase.FinalJudging || !_finalists.Contains(playerId))
            {
                return false;
            }

            // A verdict may be replaced until every finalist has one, at which point the result is
            // applied.
            _finalVerdicts[playerId] = correct;
            if (_finalVerdicts.Count >= _finalists.Count)
            {
                ApplyFinal();
            }

            return true;
        }

        private void ApplyFinal()
        {
            foreach (int playerId in _finalists)
            {
                // A missing verdict counts as wrong, so a bet of 300 becomes -300.
                bool correct = _finalVerdicts.TryGetValue(playerId, out bool verdict) && verdict;
                int bet = FinalBetOf(playerId);
                int delta = correct ? bet : -bet;
                _scores[playerId] += delta;
                // Final results are reported as Normal with the final flag set, since they are not
                // tied to a special question type.
                AnswerJudged?.Invoke(new QuizAnswerResult(playerId, correct, delta, _scores[playerId],
                    QuizQuestionType.Normal, true));
            }

            // After the answer display ends, AfterAnswerShown sees _inFinal and finishes the game.
            ShowAnswer();
        }

        /// <summary>Ушёл безвозвратно (6.5.1): кот/out/аукцион/только финалист.</summary>
        public void PlayerLeft(int playerId)
        {
            // An id that is not seated is ignored, so repeated calls have no effect.
            if (!_players.Remove(playerId))
            {
                return;
            }

            if (_players.Count == 0)
            {
                SetPhase(QuizPhase.Finished, 0f);
                return;
            }

            bool wasChooser = ChooserId == playerId;
            if (wasChooser)
            {
                // A departing chooser is replaced by the lowest-scoring remaining player.
                ChooserId = LowestScorePlayer();
            }

            switch (Phase)
            {
                case QuizPhase.ChoosingQuestion:
                    if (wasChooser)
                    {
                        // The choosing timer restarts so the new chooser gets the full time.
                        SetPhase(QuizPhase.ChoosingQuestion, _rules.ChooseTime);
                    }

                    break;

                case QuizPhase.CatTransfer:
                    if (wasChooser)
                    {
                        if (_players.Count == 1)
                        {
                            // With one player left nobody can receive the cat, so that player
                            // answers it at the cat price.
                            BeginSpecialAnswer(ChooserId, Question.CatPrice);
                        }
                        else
                        {
                            SetPhase(QuizPhase.CatTransfer, _rules.CatTransferTime);
                        }
                    }

                    break;

                case QuizPhase.Auction:
                    LeaveAuction(playerId);
                    break;

                case QuizPhase.Reading:
                case QuizPhase.Answering:
                    // An answerer who leaves is handled like a wrong answer but without any score
                    // change. A normal question reopens buzzing if someone can still try;
                    // otherwise the answer is shown.
                    if (AnswererId == playerId)
                    {
                        AnswererId = -1;
                        if (Question.Type == QuizQuestionType.Normal)
                        {
                            _tried.Add(playerId);
                            if (AnyoneCanBuzz())
                            {
                                SetPhase(QuizPhase.Buzzing, _rules.BuzzTime);
                                break;
                            }
                        }

                        ShowAnswer();
                    }

                    break;

                case QuizPhase.Buzzing:
                    // If every remaining player has already tried, nobody can buzz any more, so
                    // the answer is shown.
                    if (!AnyoneCanBuzz())
                    {
                        ShowAnswer();
                    }

                    break;
            }

            // Ушедший финалист выбывает из финала: его ставка, ответ и оценка снимаются.
            if (_finalists.Remove(playerId))
            {
                // This runs in any phase, so a finalist who leaves during ShowingAnswer is also
                // dropped from the lists.
                LeaveFinal(playerId);
            }
        }

        private void LeaveAuction(int playerId)
        {
            bool wasTurn = AuctionTurnId == playerId;
            _auctionOrder.Remove(playerId);
            _auctionPassed.Remove(playerId);
            // When the leader leaves, their bid is cancelled, and bidding restarts from the base
            // price.
            if (AuctionLeaderId == playerId)
            {
                AuctionLeaderId = -1;
                AuctionBid = 0;
            }

            var active = _auctionOrder.FindAll(id => !_auctionPassed.Contains(id));
            bool over = active.Count == 0 || (active.Count == 1 && active[0] == AuctionLeaderId);
            // If the leaver neither held the turn nor ended the auction, the current turn keeps
            // running on its existing timer.
            if (wasTurn || over)
            {
                if (wasTurn)
                {
                    // Ход точно больше не его: фаза второй раз не стартует.
                    AuctionTurnId = -1;
                }

                // With AuctionTurnId at -1, IndexOf gives -1, so AdvanceAuction's search starts at
                // the first player in the order.
                AdvanceAuction();
            }
        }

        private void LeaveFinal(int playerId)
        {
            _finalOrder.Remove(playerId);
            _finalBets.Remove(playerId);
            _finalAnswers.Remove(playerId);
            _finalVerdicts.Remove(playerId);

            // Losing the last finalist ends the game at once without showing the answer.
            if (_finalists.Count == 0)
            {
                SetPhase(QuizPhase.Finished, 0f);
                return;
            }

            switch (Phase)
            {
                case QuizPhase.FinalThemeRemoval:
                    // The timer restarts, and the turn is recomputed over the shorter order.
                    // Example: with order [A, B, C] and _finalTurn 2 (C), if B leaves the order
                    // becomes [A, C] and 2 % 2 = 0 gives A.
                    SetPhase(QuizPhase.FinalThemeRemoval, _rules.FinalRemoveTime);
                    break;

                case QuizPhase.FinalBetting:
                    // If every remaining finalist has already bet, the question starts now.
                    if (_finalBets.Count >= _finalists.Count)
                    {
                        StartFinalQuestion();
                    }

                    break;

                case QuizPhase.FinalAnswering:
                    // If every remaining finalist has already answered, the answers are evaluated
                    // now.
                    if (_finalAnswers.Count >= _finalists.Count)
                    {
                        EndFinalAnswers();
                    }

                    break;

                case QuizPhase.FinalJudging:
                    // If every remaining finalist already has a verdict, the result is applied
                    // now.
                    if (_finalVerdicts.Count >= _finalists.Count)
                    {
                        ApplyFinal();
                    }

                    break;
            }
        }

        private void EnsureChooser()
        {
            // Replaces a chooser who is unset or no longer seated.
            if (!_players.Contains(ChooserId))
            {
                ChooserId = LowestScorePlayer();
            }
        }

        private int LowestScorePlayer()
        {
            // Returns the first seated player with the lowest score, because ties keep the earlier
            // seat through the strict comparison. It returns -1 when nobody is seated.
            int best = -1;
            foreach (int id in _players)
            {
                if (best < 0 || _scores[id] < _scores[best])
                {
                    best = id;
                }
            }

            return best;
        }

        /// <summary>Любая смена фазы сбрасывает PhaseTime: таймер всегда считает с нуля новой фазы.</summary>
        private void SetPhase(QuizPhase next, float duration)
        {
            // Also used to restart the same phase, for auction turns and theme removal;
            // PhaseChanged then fires with equal previous and next values.
            QuizPhase previous = Phase;
            Phase = next;
            PhaseTime = 0f;
            // A duration of 0 marks a phase with no timeout.
            PhaseDuration = duration;
            PhaseChanged?.Invoke(previous, next);
        }

        private static long Key(int round, int theme, int question)
        {
            // The round goes in the upper 32 bits and the theme and question in 16 bits each.
            // Example: round 1, theme 2, question 3 gives 4294967296 + 131072 + 3 = 4295098371.
            return ((long)round << 32) | ((long)(theme & 0xFFFF) << 16) | (long)(question & 0xFFFF);
        }
    }
}
