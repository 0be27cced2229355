/*
 * Runs an Escape-triggered pause menu whose window is built from shared UI primitives the first
 * time it must be shown. Toggle and Close only flip IsOpen and take or release input focus. Update
 * polls each frame for the current input reader, moves the pause handler onto it, and decides
 * whether the window is visible. Buttons resume, open settings, return to spawn, save a bug
 * report, leave to the main menu or quit. The spawn return first asks the local player to leave
 * any activities, waiting up to five seconds before sending the request.
 */
using System;
using System.Collections;
using MineRex.Core;
using MineRex.Activities;
using MineRex.Player;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>Esc 탭 메뉴 — UiKit 스킨/프리미티브로 조립(SSOT). 열린 동안 입력·커서 포커스 소유.</summary>
    public sealed class PauseMenu : MonoBehaviour, IPauseMenu
    {
        private const float WindowWidth = 560f;

        [SerializeField] private SettingsWindow _settings;

        private PlayerInputReader _reader;
        private RectTransform _backdrop;
        private RectTransform _window;
        private Button _unstuck;
        private TextMeshProUGUI _status;

        /// <summary>
        /// Last bug-report result message, kept across openings so each appearance shows it again;
        /// null hides the label.
        /// </summary>
        private string _reportStatus;

        public bool IsOpen { get; private set; }
        public bool IsWindowShown => _window != null && _window.gameObject.activeSelf;
        public string ReportStatus => _reportStatus;

        public void Toggle()
        {
            // Opening only sets state and takes focus; the window itself appears on the next
            // Update, which keeps all visibility rules in one place.
            if (IsOpen) { Close(); return; }
            IsOpen = true;
            UiInputFocus.GetOrCreate().Acquire(this);
        }

        internal void Init(SettingsWindow settings) => _settings = settings;

        private void Close()
        {
            IsOpen = false;
            UiInputFocus.GetOrCreate().Release(this);
            SetWindowShown(false);
        }

        private void OnEnable()
        {
            // Registers only when no IPauseMenu exists yet, so a second instance never replaces
            // the first.
            if (!ServiceLocator.TryGet<IPauseMenu>(out _)) ServiceLocator.Register<IPauseMenu>(this);
        }

        private void OnDisable()
        {
            Unsubscribe();
            if (IsOpen) { IsOpen = false; UiInputFocus.GetOrCreate().Release(this); }
            SetWindowShown(false);
            // Unregisters only when the registered service is this instance, leaving another
            // menu's registration intact.
            if (ServiceLocator.TryGet<IPauseMenu>(out var reg) && ReferenceEquals(reg, this)) ServiceLocator.Unregister<IPauseMenu>();
        }

        private void OnDestroy()
        {
            // The backdrop and window are parented to the shared canvas rather than to this
            // object, so they are destroyed explicitly.
            if (_backdrop != null) Destroy(_backdrop.gameObject);
            if (_window != null) Destroy(_window.gameObject);
        }

        private void Update()
        {
            // Looked up every frame because the local avatar can change; on a change the handler
            // leaves the old reader before joining the new one, so PausePressed is never
            // subscribed twice.
            ServiceLocator.TryGet(out PlayerInputReader reader);
            if (reader != _reader)
            {
                Unsubscribe();
                _reader = reader;
                if (_reader != null) _reader.PausePressed += OnPausePressed;
            }
            if (IsOpen && _reader == null) Close(); // 로컬 아바타 소멸(스폰 미해석/룸 이탈) 폴백.

            // Open with settings also open gives false, so the pause window hides while IsOpen
            // stays true and returns once settings close.
            bool show = IsOpen && !(_settings != null && _settings.IsOpen) && SceneManager.GetActiveScene().name != "MainMenu";
            SetWindowShown(show);
            if (show && _unstuck != null)
            {
                var player = _reader != null ? _reader.GetComponent<NetworkPlayer>() : null;
                bool canReturn = player != null && player.CanReturnToSpawn;
                // Assigned only on change, avoiding a redundant write every frame.
                if (_unstuck.interactable != canReturn) _unstuck.interactable = canReturn;
            }
        }

        private void Unsubscribe()
        {
            if (_reader != null) { _reader.PausePressed -= OnPausePressed; _reader = null; }
        }

        private void OnPausePressed()
        {
            // Escape is ignored while another element holds it or chat on this object owns it;
            // with settings open it cancels settings instead of toggling the menu.
            if (UiInputFocus.IsEscapeHeld) return;
            if (TryGetComponent(out ChatView chat) && chat.OwnsEscape) return;
            if (_settings != null && _settings.IsOpen) { _settings.Cancel(); return; } // 헤드리스 경로 대비.
            Toggle();
        }

        private void SetWindowShown(bool shown)
        {
            if (shown && _window == null) Build();
            // Activation changes only on a real transition, so RefreshStatus runs once per
            // appearance rather than every frame.
            if (_window != null && _window.gameObject.activeSelf != shown)
            {
                _backdrop.gameObject.SetActive(shown);
                _window.gameObject.SetActive(shown);
                if (shown) RefreshStatus();
            }
        }

        private void Build()
        {
            var rootCanvas = UiCanvas.GetOrCreate();

            // Created before the window in the same layer, so it sits behind it and dims the scene
            // with 60% black.
            _backdrop = new GameObject("PauseBackdrop", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _backdrop.SetParent(rootCanvas.Layer(UiLayer.Windows), false);
            UiBuilder.Stretch(_backdrop);
            _backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            _window = UiBuilder.Panel(rootCanvas.Layer(UiLayer.Windows), "Pause");
            _window.GetComponent<Image>().sprite = UiSkin.Card;
            UiBuilder.AnchorCenter(_window, WindowWidth);
            var layout = _window.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 26, 26);
            layout.spacing = 12f;

            var title = UiBuilder.Label(_window, "Title", 36f, TextAlignmentOptions.Center);
            title.text = Loc.T("pause.title"); title.fontStyle = FontStyles.Bold;

            UiBuilder.Primary(UiBuilder.Button(_window, "Resume", Loc.T("pause.resume"), Close), true);
            UiBuilder.Button(_window, "Settings", Loc.T("pause.settings"), () => { if (_settings != null) _settings.Open(); });
            _unstuck = UiBuilder.Button(_window, "Unstuck", Loc.T("pause.unstuck"), ReturnToSpawn);
            UiBuilder.Button(_window, "Report", Loc.T("pause.report"), SaveReport);

            _status = UiBuilder.Label(_window, "ReportStatus", 19.8f, TextAlignmentOptions.Center);
            _status.color = UiTheme.TextDim;
            _status.gameObject.AddComponent<LayoutElement>().minHeight = 0f; // 비었을 때 접기.

            UiBuilder.Button(_window, "Menu", Loc.T("pause.menu"), () => { Close(); LeaveToMenu(); });
            UiBuilder.Button(_window, "Quit", Loc.T("pause.quit"), Application.Quit);

            // Built hidden so the caller's change check sees a transition, activating both objects
            // and refreshing the status.
            _backdrop.gameObject.SetActive(false);
            _window.gameObject.SetActive(false);
        }

        private void RefreshStatus()
        {
            if (_status == null) return;
            // A null status gives empty text and an inactive label.
            _status.text = _reportStatus ?? string.Empty;
            _status.gameObject.SetActive(!string.IsNullOrEmpty(_reportStatus));
        }

        private void SaveReport()
        {
            try
            {
                // On success the message carries only the saved file's name and its location is
                // revealed; any exception becomes a failure message naming the exception type and
                // is logged.
                string path = BugReport.Save();
                _reportStatus = Loc.T("pause.report.done", System.IO.Path.GetFileName(path));
                BugReport.Reveal(path);
            }
            catch (Exception e)
            {
                _reportStatus = Loc.T("pause.report.fail", e.GetType().Name);
                Debug.LogWarning("[BugReport] " + e);
            }
            RefreshStatus();
        }

        public void ReturnToSpawn()
        {
            // Repeats the Update checks because this public method can be called whether or not
            // the button is interactable.
            if (_reader == null || !_reader.TryGetComponent(out NetworkPlayer player) || !player.CanReturnToSpawn) return;
            Close();
            StartCoroutine(LeaveActivityAndReturn(player));
        }

        private static IEnumerator LeaveActivityAndReturn(NetworkPlayer player)
        {
            // Snapshot of the runners the local player takes part in, taken before leaving so the
            // wait loop checks the same set.
            var runners = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(ActivityRunner.All, r => r != null && r.IsLocalParticipant));
            foreach (var r in runners) r.RequestLeave();
            // Unscaled time keeps the timeout running when timeScale is zero; at 100 s the loop
            // gives up after 105 s.
            float deadline = Time.unscaledTime + 5f;
            while (System.Linq.Enumerable.Any(runners, r => r != null && r.IsLocalParticipant) && Time.unscaledTime < deadline)
                yield return null;
            if (System.Linq.Enumerable.Any(runners, r => r != null && r.IsLocalParticipant)) yield break; // ack 실패 — 가만히(전송해도 서버가 거절).
            if (player != null) player.RequestReturnToSpawn();
        }

        private static void LeaveToMenu()
        {
            // Marks the session as left, stops networking unless it is offline, then loads the
            // MainMenu scene.
            LastSessionStore.MarkLeft();
            if (ServiceLocator.TryGet<INetworkService>(out var net) && net.Mode != NetworkMode.Offline) net.Stop();
            SceneManager.LoadScene("MainMenu");
        }
    }
}
