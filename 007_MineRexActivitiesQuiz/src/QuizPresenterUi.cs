/*
 * Shows the host's notebook with Unity IMGUI while the local client is the presenter and a game is
 * running. Each frame, Update decides whether the notebook is open and holds or releases the
 * shared input focus through SetHolding. On every phase change it also clears the set of finalists
 * already judged. OnGUI draws the correct answer while a question is in play, judging buttons
 * during answering and final judging, and score controls for every seat, and sends each choice to
 * the activity's Request methods.
 */
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using QuizLoc = MineRex.Core.Loc;

namespace MineRex.Activities.Quiz
{
    /// <summary>Блокнот ведущего: ответ на вопрос, судейство и правка счёта.
    /// Открыт только ведущему, пока идёт игра.</summary>
    public sealed class QuizPresenterUi : MonoBehaviour
    {
        const float Width = 420f;
        const int FontSize = 18;
        const int AdjustStep = 100;

        [SerializeField] QuizActivity _activity;

        GUIStyle _style;
        GUIStyle _buttonStyle;
        MineRex.Core.UiInputFocus _focus;
        bool _holding;
        QuizPhase _phaseSeen;

        static string Title => QuizLoc.T("quiz.host.title");
        static string AnswerLine => QuizLoc.T("quiz.host.answer");
        static string AnsweringLine => QuizLoc.T("quiz.host.answering");
        static string WrittenLine => QuizLoc.T("quiz.host.written");
        static string FinalTitle => QuizLoc.T("quiz.host.final");

        public bool IsOpen => _holding;

        void Update()
        {
            // Open only when the activity is spawned, the local client is the presenter, and the
            // phase is neither None nor Finished.
            bool open = _activity != null && _activity.IsNetworkSpawned && _activity.IsLocalPresenter
                && _activity.Phase != QuizPhase.None && _activity.Phase != QuizPhase.Finished;

            SetHolding(open);

            // Clearing _judged on a phase change re-enables the final verdict buttons for a later
            // judging phase.
            if (_activity != null && _activity.Phase != _phaseSeen)
            {
                _phaseSeen = _activity.Phase;
                _judged.Clear();
            }
        }

        void OnDisable() => SetHolding(false);

        void SetHolding(bool hold)
        {
            // Acts only on a change, so acquire and release happen once per open or close.
            if (hold == _holding) return;
            _holding = hold;
            if (_focus == null) _focus = MineRex.Core.UiInputFocus.GetOrCreate();
            if (hold) _focus.Acquire(this);
            else _focus.Release(this);
        }

        void OnGUI()
        {
            if (!_holding) return;

            _style ??= new GUIStyle(MineRex.Core.UiTheme.BoxBase)
            { fontSize = FontSize, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _buttonStyle ??= new GUIStyle(MineRex.Core.UiTheme.ButtonBase) { fontSize = FontSize };
            GUILayout.BeginArea(new Rect(Screen.width - Width - 10f, Screen.height * 0.3f, Width, Screen.height * 0.68f));

            GUILayout.Box(Title, _style);

            var phase = _activity.Phase;

            // The answer is shown only in phases where a question is selected, and only when the
            // activity provides one.
            if (QuestionOpen(phase) && !string.IsNullOrEmpty(_activity.PresenterAnswer))
                GUILayout.Box(string.Format(AnswerLine, _activity.PresenterAnswer), _style);

            if (phase == QuizPhase.Answering)
            {
                // The written-answer line is added on a new line only when the player typed
                // something.
                GUILayout.Box(string.Format(AnsweringLine, QuizActivity.NameOf(_activity.AnswererId))
                    + (string.IsNullOrEmpty(_activity.SpokenAnswer) ? string.Empty : "\n" + string.Format(WrittenLine, _activity.SpokenAnswer)), _style);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(QuizLoc.T("quiz.host.correct"), _buttonStyle)) _activity.RequestJudge(true);
                if (GUILayout.Button(QuizLoc.T("quiz.host.wrong"), _buttonStyle)) _activity.RequestJudge(false);
                GUILayout.EndHorizontal();
            }

            if (phase == QuizPhase.FinalJudging)
                DrawFinalJudging();

            DrawScores();

            GUILayout.EndArea();
        }

        void DrawFinalJudging()
        {
            GUILayout.Box(FinalTitle, _style);
            var finalists = _activity.Finalists;
            var lines = _activity.FinalAnswerLines;
            for (int i = 0; i < finalists.Count; i++)
            {
                int seat = finalists[i];
                GUILayout.BeginHorizontal();
                // Uses the answer line at the same index when there is one, otherwise the
                // finalist's name.
                GUILayout.Label(i < lines.Count ? lines[i] : QuizActivity.NameOf(seat), _style);
                // A finalist's buttons go grey after either verdict. This state lives only in this
                // panel and is cleared on the next phase change.
                GUI.enabled = !_judged.Contains(seat);
                if (GUILayout.Button(QuizLoc.T("quiz.host.yes"), _buttonStyle, GUILayout.Width(56f)))
                { _activity.RequestJudgeFinal(seat, true); _judged.Add(seat); }
                if (GUILayout.Button(QuizLoc.T("quiz.host.no"), _buttonStyle, GUILayout.Width(56f)))
                { _activity.RequestJudgeFinal(seat, false); _judged.Add(seat); }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        void DrawScores()
        {
            foreach (int seat in _activity.Seats)
            {
                if (seat < 0) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{QuizActivity.NameOf(seat)}: {_activity.Score(seat)}", _style);
                // Each occupied seat gets a minus and a plus button, and each click requests a
                // change of AdjustStep, which is 100 points.
                if (GUILayout.Button("−" + AdjustStep, _buttonStyle, GUILayout.Width(70f)))
                    _activity.RequestAdjustScore(seat, -AdjustStep);
                if (GUILayout.Button("+" + AdjustStep, _buttonStyle, GUILayout.Width(70f)))
                    _activity.RequestAdjustScore(seat, AdjustStep);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Covers the phases from cat transfer through final judging. ChoosingQuestion and final
        /// theme removal are not listed, so the answer stays hidden there.
        /// </summary>
        static bool QuestionOpen(QuizPhase phase) =>
            phase == QuizPhase.CatTransfer || phase == QuizPhase.Auction || phase == QuizPhase.Reading
            || phase == QuizPhase.Buzzing || phase == QuizPhase.Answering
            || phase == QuizPhase.FinalBetting || phase == QuizPhase.FinalReading
            || phase == QuizPhase.FinalAnswering || phase == QuizPhase.FinalJudging;

        /// <summary>
        /// Finalist ids that have already received a verdict in the current phase.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> _judged = new System.Collections.Generic.HashSet<int>();
    }
}
