/*
 * Draws an IMGUI panel showing the input reader's live values and a count for each event-driven
 * input. Movement and emote state are added when those components are on the same object. The
 * counters increase through handlers added in OnEnable and removed in OnDisable, so presses made
 * while disabled are not counted. OnGUI rebuilds the text into one reused StringBuilder on every
 * call and draws only when both its own flag and the global debug panel flag are on.
 */
using System.Text;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Отладочный вид слоя ввода: что сейчас считывает PlayerInputReader и
    /// сколько раз сработал каждый событийный ввод с момента входа в Play
    /// Mode. Панель показывается, только когда включены отладочные панели.
    /// </summary>
    [RequireComponent(typeof(PlayerInputReader))]
    public sealed class PlayerInputDebugOverlay : MonoBehaviour
    {
        [SerializeField] private bool _visible = true;
        [SerializeField] private Rect _area = new Rect(10f, 10f, 380f, 380f);

        private PlayerInputReader _reader;
        private PlayerMovement _movement;
        private PlayerEmotes _emoteController;
        private readonly StringBuilder _text = new StringBuilder(512);

        private int _jumps;
        private int _interacts;
        private int _throws;
        private int _pushes;
        private int _ragdolls;
        private int _emotes;
        private int _pauses;

        private void Awake()
        {
            _reader = GetComponent<PlayerInputReader>();
            // Movement and emotes are optional and are looked for only on this object. If either
            // is absent, its section is left out.
            TryGetComponent(out _movement);
            TryGetComponent(out _emoteController);
        }

        private void OnEnable()
        {
            // The handlers use _reader from Awake, which RequireComponent guarantees is present.
            _reader.JumpPressed += CountJump;
            _reader.InteractPressed += CountInteract;
            _reader.ThrowPressed += CountThrow;
            _reader.PushPressed += CountPush;
            _reader.RagdollPressed += CountRagdoll;
            _reader.EmotePressed += CountEmote;
            _reader.PausePressed += CountPause;
        }

        private void OnDisable()
        {
            _reader.JumpPressed -= CountJump;
            _reader.InteractPressed -= CountInteract;
            _reader.ThrowPressed -= CountThrow;
            _reader.PushPressed -= CountPush;
            _reader.RagdollPressed -= CountRagdoll;
            _reader.EmotePressed -= CountEmote;
            _reader.PausePressed -= CountPause;
        }

        private void OnGUI()
        {
            // The counters keep running while hidden, because events drive them, not OnGUI.
            if (!_visible || !DebugPanels.Visible) return;

            _text.Clear();
            _text.AppendLine("Ввод игрока (отладка)");
            _text.AppendLine($"Move: {_reader.Move.x:F2}, {_reader.Move.y:F2}");
            _text.AppendLine($"Look: {_reader.Look.x:F2}, {_reader.Look.y:F2}");
            foreach (string name in PlayerActionNames.All)
            {
                // Move and Look already appear above as two-component values, so they are left out
                // of the per-action pressed list.
                if (name == "Move" || name == "Look") continue;
                _text.AppendLine($"{name}: {(_reader.IsPressed(name) ? "нажато" : "-")}");
            }
            _text.AppendLine($"Нажатия — Jump {_jumps}, Interact {_interacts}, Throw {_throws}, Push {_pushes}");
            _text.AppendLine($"Ragdoll {_ragdolls}, Emote {_emotes}, Pause {_pauses}");
            // A disabled movement component is treated as absent.
            if (_movement != null && _movement.enabled)
            {
                _text.AppendLine($"Скорость: {_movement.HorizontalSpeed:F2} м/с, верт. {_movement.Velocity.y:F2}");
                _text.AppendLine($"На земле: {(_movement.IsGrounded ? "да" : "нет")}, присед: {(_movement.IsCrouching ? "да" : "нет")}");
            }
            if (_emoteController != null)
            {
                int emote = _emoteController.CurrentEmote;
                // CurrentEmote is -1 while idle and shows as a dash. Otherwise it indexes Titles
                // directly.
                _text.AppendLine($"Эмоция (T): {(emote >= 0 ? PlayerEmoteIds.Titles[emote] : "-")}");
            }

            GUI.Box(_area, GUIContent.none);
            // The label is inset 8 px on each side and 6 px top and bottom inside the box.
            GUI.Label(new Rect(_area.x + 8f, _area.y + 6f, _area.width - 16f, _area.height - 12f),
                _text.ToString());
        }

        private void CountJump() => _jumps++;
        private void CountInteract() => _interacts++;
        private void CountThrow() => _throws++;
        private void CountPush() => _pushes++;
        private void CountRagdoll() => _ragdolls++;
        private void CountEmote() => _emotes++;
        private void CountPause() => _pauses++;
    }
}
