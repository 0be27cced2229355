/*
 * Shows a localized on-screen hint for the wrestling activity by reading KhureshActivity's synced
 * stage, fighters, timer and last winner each frame. The hint appears only for a local participant
 * of a spawned, running activity outside the Idle stage, and is hidden otherwise. Its UiHint is
 * built on first display, hidden on disable and destroyed with this component.
 */
using MineRex.Core;
using MineRex.Networking;
using MineRex.UiKit;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Подсказка хуреша на экране участника: объявление схватки, таймер и победитель.
    /// Работает и на хосте, и у клиентов: читает синхронизированное состояние площадки.
    /// </summary>
    public sealed class KhureshHud : MonoBehaviour
    {
        private const float Width = 560f;
        private const int HintOrder = 6;

        [SerializeField] private KhureshActivity _activity;
        [SerializeField] private ActivityRunner _runner;

        private UiHint _hint;

        public bool IsShown => _hint != null && _hint.IsShown;
        public string Text => _hint != null && _hint.IsShown ? _hint.Text : string.Empty;

        /// <summary>
        /// Lets code wire the activity and runner instead of the inspector; Update hides the hint
        /// until both are set.
        /// </summary>
        public void Configure(KhureshActivity activity, ActivityRunner runner)
        {
            _activity = activity;
            _runner = runner;
        }

        private void OnDisable()
        {
            if (_hint != null) { _hint.Hide(); }
        }

        private void OnDestroy()
        {
            if (_hint != null) { Destroy(_hint.gameObject); }
        }

        private void Update()
        {
            if (_activity == null || _runner == null || !_runner.IsNetworkSpawned
                || !_runner.IsLocalParticipant || _runner.State != ActivityState.Running
                || _activity.Stage == KhureshActivity.StageIdle)
            {
                if (_hint != null) { _hint.Hide(); }
                return;
            }

            string a = NameOf(_activity.FighterA);
            string b = NameOf(_activity.FighterB);
            int me = _runner.LocalClientId;
            string text;
            switch (_activity.Stage)
            {
                case KhureshActivity.StageIntro:
                    text = Loc.T("khuresh.intro", _activity.Match, a, b);
                    break;
                case KhureshActivity.StageFight:
                    // Rounded up, so 0.3 s left still reads 1.
                    text = Loc.T("khuresh.fight", a, b, Mathf.CeilToInt(_activity.StageLeft));
                    // Only the two fighters get the extra line, drawn at 70% size with a rich-text
                    // tag.
                    if (me == _activity.FighterA || me == _activity.FighterB)
                    {
                        text += "\n<size=70%>" + Loc.T("khuresh.hint") + "</size>";
                    }
                    break;
                // Idle already returned earlier, so this branch covers Pause and names the last
                // winner.
                default:
                    text = Loc.T("khuresh.winner", NameOf(_activity.LastWinner));
                    break;
            }

            // Built once and reused; later frames only update its text.
            if (_hint == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _hint = UiBuilder.Hint(canvas.Layer(UiLayer.Hud), "KhureshHint", Width);
                _hint.Center();
                _hint.SetStyle(26f, true);
                canvas.Corner(UiCorner.BottomCenter).Add((RectTransform)_hint.transform, HintOrder);
            }
            _hint.Show(text);
        }

        /// <summary>Ник участника из сессии, иначе его номер.</summary>
        private static string NameOf(int clientId)
        {
            // Falls back to "#" and the id, e.g. "#7", when there is no session service, no entry
            // or an empty name.
            return ServiceLocator.TryGet<PlayerSession>(out var session)
                && session.TryGet(clientId, out var entry) && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name : "#" + clientId;
        }
    }
}
