/*
 * Turns a post guard toward the viewer and answers each interaction with a spoken line. Awake
 * records the home position, which is used for both turning and bubble placement. Each Update with
 * a config gets ClubGuardRules.TargetYaw from home and applies it at once through TolobView.Show
 * with the talking flag, then syncs the bubble. Interact sets the cycling phrase, the reply timer
 * and the murmur.
 */
using MineRex.Core;
using MineRex.Interaction;
using TMPro;
using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>
    /// Охранник у входа в клуб: поворачивается вслед за игроком и отвечает словами на короткое нажатие
    /// клавиши — реплики над головой и вежливое бормотание.
    /// </summary>
    public sealed class ClubGuard : MonoBehaviour, IInteractable {
        /// <summary>
        /// Without a config, Update returns early, so the guard neither turns nor updates its
        /// bubble; only Interact falls back to 3.5 seconds.
        /// </summary>
        [SerializeField] private ClubGuardConfig _config;
        [Tooltip("Реплика над головой (TextMeshPro, 3D)")]
        [SerializeField] private TMP_Text _bubble;
        [Tooltip("Куда смотрит на посту, градусы вокруг Y (0 — на север)")]
        [SerializeField] private float _idleYaw;

        public string Prompt => Loc.T("club.guard.talk");
        public bool IsReplying => Time.time < _replyUntil;
        public float CurrentYaw => transform.eulerAngles.y;

        /// <summary>Куда охранник стремится повернуться — для тестов поворота вслед за игроком.</summary>
        public float TargetYawForTests { get; private set; }
        /// <summary>Точка, где считается игрок, вне Play Mode (камеры нет) — для тестов поворота.</summary>
        internal Vector3? ViewerOverrideForTests { get; set; }

        public void Configure(ClubGuardConfig config, TMP_Text bubble, float idleYaw) {
            _config = config;
            _bubble = bubble;
            _idleYaw = idleYaw;
        }

        private Vector3 _home;
        private float _replyUntil;
        /// <summary>
        /// Read before it is incremented: presses 0, 1, 2 and 3 give keys club.guard.1, .2, .3 and
        /// .1 again, while the murmur gets the already incremented count.
        /// </summary>
        private int _replies;
        private float _yaw;
        private readonly TolobSoundTable _sounds = new TolobSoundTable();

        private void Awake() {
            _home = transform.position;
            _yaw = transform.eulerAngles.y;
            if (_bubble != null) _bubble.gameObject.SetActive(false);
        }

        public bool CanInteract(InteractionContext context) => true;

        public void Interact(InteractionContext context) {
            // Реплики по кругу: три фразы, затем снова с первой.
            var phrase = Loc.T(ClubGuardRules.ReplyKey(_replies++));
            // Each press restarts the window: with 3.5 s, a press at 10 s lasts to 13.5 s, and
            // another press at 12 s moves the end to 15.5 s and replaces the text.
            _replyUntil = Time.time + (_config != null ? _config.ReplySeconds : 3.5f);
            if (_bubble != null) _bubble.text = phrase;
            TolobSounds.Play(TolobSoundKind.Murmur, transform.position + Vector3.up * 1.6f,
                TolobRole.Wrestler, _replies, syllables: ClubGuardRules.SyllablesFor(phrase), table: _sounds);
        }

        private void Update() {
            if (_config == null) return;
            var camera = Camera.main;
            // A test override wins over the main camera; with neither, TargetYaw gets a zero point
            // with hasViewer false, so the idle yaw is used.
            var viewer = ViewerOverrideForTests
                ?? (camera != null ? (Vector3?)camera.transform.position : null);
            TargetYawForTests = ClubGuardRules.TargetYaw(_home, _idleYaw,
                viewer ?? Vector3.zero, viewer.HasValue, _config.TurnRange, _config.MaxTurn);
            _yaw = TargetYawForTests;
            TolobView.Show(transform, _home, _yaw, sitting: false, talking: IsReplying, Time.deltaTime);
            UpdateBubble(camera);
        }

        private void UpdateBubble(Camera camera) {
            if (_bubble == null) return;
            bool active = IsReplying;
            if (_bubble.gameObject.activeSelf != active) _bubble.gameObject.SetActive(active);
            // Without a camera the bubble stays active but is neither moved nor turned.
            if (!active || camera == null) return;
            _bubble.transform.position = _home + Vector3.up * _config.BubbleHeight;
            // Строка смотрит от камеры (зеркальность в 3D-шрифтах берётся по камере).
            _bubble.transform.rotation = Quaternion.LookRotation(
                _bubble.transform.position - camera.transform.position, Vector3.up);
        }
    }
}
