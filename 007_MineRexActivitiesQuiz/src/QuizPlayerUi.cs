/*
 * Draws the local player's on-screen controls with Unity IMGUI and picks one panel per frame from
 * the networked quiz state. Update reads the phase and turn ids from the activity, passes them to
 * the static PanelFor, and hands the result to SetPanel. SetPanel takes or releases the shared
 * input focus only when the panel changes. OnGUI then draws that panel, and its buttons forward
 * the player's choice to the activity's Request methods. The _sent flag is set once an answer or
 * final bet goes out; it hides the panel until the phase changes, when Update clears it together
 * with the typed input.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using QuizLoc = MineRex.Core.Loc;

namespace MineRex.Activities.Quiz
{
    /// <summary>Панель игрока по фазе игры: та, где у него сейчас ход.</summary>
    public sealed class QuizPlayerUi : MonoBehaviour
    {
        const float Width = 560f;
        const int FontSize = 20;
        const string AnswerControl = "QuizAnswer";

        [SerializeField] QuizActivity _activity;

        QuizPanel _panel;
        QuizPhase _phaseSeen;
        /// <summary>
        /// True once this player's answer or final bet has been sent in the current phase. PanelFor
        /// reads it to close the answer and final panels.
        /// </summary>
        bool _sent;
        /// <summary>
        /// Makes sure the answer field takes keyboard focus only once each time a panel opens.
        /// </summary>
        bool _focusRequested;
        string _input = string.Empty;
        GUIStyle _style;
        GUIStyle _buttonStyle;
        readonly List<string> _buffer = new List<string>();

        static string ChooseTitle => QuizLoc.T("quiz.player.choose");
        static string CatTitle => QuizLoc.T("quiz.player.cat");
        static string AuctionTitle => QuizLoc.T("quiz.player.auction");
        static string AnswerTitle => QuizLoc.T("quiz.player.answer");
        static string AnswerHostTitle => QuizLoc.T("quiz.player.answer_host");
        static string FinalRemoveTitle => QuizLoc.T("quiz.player.final_remove");
        static string FinalBetTitle => QuizLoc.T("quiz.player.final_bet");
        static string FinalAnswerTitle => QuizLoc.T("quiz.player.final_answer");
        static string BuzzHint => QuizLoc.T("quiz.player.buzz_hint");
        static string FalseStartHint => QuizLoc.T("quiz.player.false_start");
        static string SentHint => QuizLoc.T("quiz.player.sent");
        static string FanHint => QuizLoc.T("quiz.player.fan");

        MineRex.Core.UiInputFocus _focus;
        QuizTraps _traps;

        void Awake()
        {
            // The trap component is looked up on the activity's object. When it is absent, no fan
            // hint is shown.
            _traps = _activity != null ? _activity.GetComponent<QuizTraps>() : null;
        }

        public QuizPanel Panel => _panel;

        /// <summary>Какую панель показывать.</summary>
        /// <param name="local">мой client id</param>
        /// <param name="seated">за столом или только на трибуне</param>
        public static QuizPanel PanelFor(QuizPhase phase, int local, bool seated,
            int chooser, int answerer, int auctionTurn, int finalTurn, bool finalist, bool sent)
        {
            // Negative ids and players without a seat never get a panel. Each remaining case needs
            // the local id to hold that turn. For example, Answering with answerer == local and
            // sent false gives Answer; once sent becomes true, the same state gives None.
            if (local < 0 || !seated) return QuizPanel.None;

            switch (phase)
            {
                case QuizPhase.ChoosingQuestion when chooser == local: return QuizPanel.Choose;
                case QuizPhase.CatTransfer when chooser == local: return QuizPanel.GiveCat;
                case QuizPhase.Auction when auctionTurn == local: return QuizPanel.Auction;
                case QuizPhase.Answering when answerer == local && !sent: return QuizPanel.Answer;
                case QuizPhase.FinalThemeRemoval when finalTurn == local: return QuizPanel.RemoveFinalTheme;
                // Final betting and final answering are open to every finalist at the same time,
                // not by turn.
                case QuizPhase.FinalBetting when finalist && !sent: return QuizPanel.FinalBet;
                case QuizPhase.FinalAnswering when finalist && !sent: return QuizPanel.FinalAnswer;
            }
            return QuizPanel.None;
        }

        void Update()
        {
            // Until the activity is spawned, the panel is closed so the focus is released.
            if (_activity == null || !_activity.IsNetworkSpawned)
            {
                SetPanel(QuizPanel.None);
                return;
            }

            var phase = _activity.Phase;
            // A new phase starts with nothing sent and an empty field, so leftover text from a bid
            // does not show up in an answer box.
            if (phase != _phaseSeen) { _phaseSeen = phase; _sent = false; _input = string.Empty; }

            int local = _activity.LocalClientId;
            // A player counts as seated when SeatOf returns a non-negative seat for the local id.
            var panel = PanelFor(phase, local, _activity.SeatOf(local) >= 0,
                _activity.ChooserId, _activity.AnswererId, _activity.AuctionTurnId,
                _activity.FinalTurnId, Contains(_activity.Finalists, local), _sent);

            SetPanel(panel);
        }

        /// <summary>
        /// Disabling the component closes the panel so it does not keep holding the input focus.
        /// </summary>
        void OnDisable() => SetPanel(QuizPanel.None);

        void SetPanel(QuizPanel panel)
        {
            // Calls with the same panel are ignored, so focus is acquired and released once per
            // change instead of every frame.
            if (panel == _panel) return;
            _panel = panel;
            // Cleared so that the next answer field to open grabs keyboard focus again.
            _focusRequested = false;

            if (_focus == null) _focus = MineRex.Core.UiInputFocus.GetOrCreate();
            if (panel == QuizPanel.None) _focus.Release(this);
            else _focus.Acquire(this);

            // пока игрок вводит ставку или ответ, клавиатура занята полем ввода
            if (panel == QuizPanel.Auction || panel == QuizPanel.Answer || panel == QuizPanel.FinalBet || panel == QuizPanel.FinalAnswer)
                MineRex.Core.UiInputFocus.HoldTyping(this);
            else MineRex.Core.UiInputFocus.ReleaseTyping(this);
        }

        void OnGUI()
        {
            if (_activity == null || !_activity.IsNetworkSpawned) return;

            // Styles are built inside OnGUI on first use, copied from the shared theme styles.
            _style ??= new GUIStyle(MineRex.Core.UiTheme.BoxBase)
            { fontSize = FontSize, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _buttonStyle ??= new GUIStyle(MineRex.Core.UiTheme.ButtonBase) { fontSize = FontSize };

            int local = _activity.LocalClientId;

            // With no panel open, at most a hint box is drawn.
            if (_panel == QuizPanel.None)
            {
                DrawHint(local);
                return;
            }

            // The area is 560 wide, centred, and starts at 45% of the screen height. On a
            // 1920-wide screen it begins at x = (1920 − 560) / 2 = 680.
            GUILayout.BeginArea(new Rect((Screen.width - Width) * 0.5f, Screen.height * 0.45f, Width, Screen.height * 0.5f));

            switch (_panel)
            {
                case QuizPanel.Choose: DrawChoose(); break;
                case QuizPanel.GiveCat: DrawGiveCat(local); break;
                case QuizPanel.Auction: DrawAuction(local); break;
                case QuizPanel.Answer:
                    // Host mode uses a different title. Options come from the activity and may
                    // turn the answer into buttons.
                    DrawAnswer(_activity.Mode == QuizMode.Host ? AnswerHostTitle : AnswerTitle, _activity.Options);
                    break;
                case QuizPanel.RemoveFinalTheme: DrawRemoveFinalTheme(); break;
                case QuizPanel.FinalBet: DrawFinalBet(local); break;
                case QuizPanel.FinalAnswer:
                    // Final answers are always typed, never picked from options.
                    DrawAnswer(FinalAnswerTitle, null);
                    break;
            }

            GUILayout.EndArea();
        }

        /// <summary>Нет панели: подсказки — фальстарт, помехи, кнопка, ответ отправлен.</summary>
        void DrawHint(int local)
        {
            string hint = null;
            // Only one hint is shown, in this priority: false start, fan trap (seated players
            // only), buzz prompt, then the sent note, which appears only in the two final phases.
            if (Time.time < _activity.FalseStartUntil)
                hint = FalseStartHint;
            else if (_traps != null && _traps.FanActive && _activity.SeatOf(local) >= 0)
                hint = FanHint;
            else if (_activity.Phase == QuizPhase.Buzzing && _activity.SeatOf(local) >= 0)
                hint = BuzzHint;
            else if (_sent && (_activity.Phase == QuizPhase.FinalBetting || _activity.Phase == QuizPhase.FinalAnswering))
                hint = SentHint;

            if (hint != null)
                GUI.Box(new Rect((Screen.width - Width) * 0.5f, Screen.height * 0.8f, Width, 44f), hint, _style);
        }

        void DrawChoose()
        {
            GUILayout.Box(ChooseTitle, _style);
            var themes = _activity.Themes;
            var cells = _activity.Cells;

            // Each theme row scans all cells and keeps those of that theme, so prices appear in
            // the order the cells are stored.
            for (int t = 0; t < themes.Count; t++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(themes[t], _buttonStyle, GUILayout.Width(200f));
                foreach (var cell in cells)
                {
                    if (cell.Theme != t) continue;
                    // Played cells show a dash and are disabled. GUI.enabled is restored after
                    // each button so the controls that follow stay active.
                    GUI.enabled = !cell.Played;
                    if (GUILayout.Button(cell.Played ? "—" : cell.Price.ToString(), _buttonStyle))
                        _activity.RequestChoose(cell.Theme, cell.Question);
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
        }

        void DrawGiveCat(int local)
        {
            GUILayout.Box(CatTitle, _style);
            foreach (int seat in _activity.Seats)
            {
                // Negative entries are empty seats, and the chooser cannot hand the cat to
                // themselves.
                if (seat < 0 || seat == local) continue;
                if (GUILayout.Button(QuizActivity.NameOf(seat), _buttonStyle))
                    _activity.RequestGiveCat(seat);
            }
        }

        void DrawAuction(int local)
        {
            // The title is formatted with the current bid and the player's own score.
            GUILayout.Box(string.Format(AuctionTitle, _activity.AuctionBid, _activity.Score(local)), _style);
            GUILayout.BeginHorizontal();
            // Input is capped at 6 characters. A bid goes out only if it parses as an int;
            // otherwise the click does nothing. Its range is not checked here.
            _input = GUILayout.TextField(_input, 6, _buttonStyle, GUILayout.Width(140f));
            if (GUILayout.Button(QuizLoc.T("quiz.player.bet"), _buttonStyle) && int.TryParse(_input, out int bid))
                _activity.RequestBid(bid);
            if (GUILayout.Button(QuizLoc.T("quiz.player.all_in"), _buttonStyle))
                _activity.RequestAllIn();
            if (GUILayout.Button(QuizLoc.T("quiz.player.pass"), _buttonStyle))
                _activity.RequestPass();
            GUILayout.EndHorizontal();
        }

        /// <summary>Есть варианты — кнопки вместо поля ввода.</summary>
        void DrawAnswer(string title, IReadOnlyList<string> options)
        {
            GUILayout.Box(title, _style);

            // With options, each button sends its own text and no text field is drawn.
            if (options != null && options.Count > 0)
            {
                foreach (string option in options)
                    if (GUILayout.Button(option, _buttonStyle)) Send(option);
                return;
            }

            // Enter тоже отправляет ответ
            bool submitWithEnter = Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            GUI.SetNextControlName(AnswerControl);
            _input = GUILayout.TextField(_input, 120, _buttonStyle);
            // Focus is requested once per opened panel, and SetPanel clears the flag.
            if (!_focusRequested)
            {
                GUI.FocusControl(AnswerControl);
                _focusRequested = true;
            }
            // Send ignores blank text, so pressing Enter or the button on an empty field sends
            // nothing and the panel stays open.
            if (GUILayout.Button(QuizLoc.T("quiz.player.submit"), _buttonStyle) | submitWithEnter) Send(_input);
        }

        void DrawRemoveFinalTheme()
        {
            GUILayout.Box(FinalRemoveTitle, _style);
            var themes = _activity.FinalThemes;
            for (int i = 0; i < themes.Count; i++)
                if (GUILayout.Button(themes[i], _buttonStyle)) _activity.RequestRemoveFinalTheme(i);
        }

        void DrawFinalBet(int local)
        {
            // ставка от 1 до своего счёта
            GUILayout.Box(string.Format(FinalBetTitle, _activity.Score(local)), _style);
            GUILayout.BeginHorizontal();
            _input = GUILayout.TextField(_input, 6, _buttonStyle, GUILayout.Width(160f));
            // A bet goes out only if it parses and lies between 1 and the current score. With a
            // score of 500, '300' is sent and '600' is silently ignored. A score below 1 makes
            // every bet fail.
            if (GUILayout.Button(QuizLoc.T("quiz.player.place_bet"), _buttonStyle) && int.TryParse(_input, out int bet)
                && bet >= 1 && bet <= _activity.Score(local))
            {
                _activity.RequestFinalBet(bet);
                // Marks the bet as sent, so PanelFor closes the panel until the next phase.
                _sent = true;
                _input = string.Empty;
            }
            GUILayout.EndHorizontal();
        }

        void Send(string answer)
        {
            // Blank answers are dropped without marking anything as sent.
            if (string.IsNullOrWhiteSpace(answer)) return;
            _activity.RequestAnswer(answer);
            _sent = true;
            _input = string.Empty;
        }

        /// <summary>
        /// Linear search for the value.
        /// </summary>
        static bool Contains(IReadOnlyList<int> list, int value)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
            return false;
        }
    }
}
