using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace MineRex.Player
{
    /// <summary>
    /// Interactive rebinding of keyboard actions of the player map: walk directions, jump, sprint, crouch, interact, throw, push,
    /// ragdoll, emote, view toggle and push-to-talk; each has a current display name (Keyboard&amp;Mouse bindings only). One operation at a
    /// time; once a key is captured the asset's binding overrides are handed back as json.
    /// </summary>
    public sealed class KeyRebinder : IDisposable
    {
        /// <summary>
        /// The Part column names the composite component for Move, and null marks actions bound to
        /// a single control; the Label column is a key for display text.
        /// </summary>
        private static readonly (string Action, string Part, string Label)[] Rebindable =
        {
            ("Move", "up", "key.forward"),
            ("Move", "down", "key.back"),
            ("Move", "left", "key.left"),
            ("Move", "right", "key.right"),
            ("Jump", null, "key.jump"),
            ("Sprint", null, "key.sprint"),
            ("Crouch", null, "key.crouch"),
            ("Interact", null, "key.interact"),
            ("Throw", null, "key.throw"),
            ("Push", null, "key.push"),
            ("Ragdoll", null, "key.ragdoll"),
            ("Emote", null, "key.emote"),
            ("ToggleView", null, "key.toggle_view"),
            ("PushToTalk", null, "key.push_to_talk"),
        };

        /// <summary>One row of the keybinds list.</summary>
        public readonly struct Entry
        {
            public Entry(string label, string actionName, int bindingIndex, string current)
            {
                Label = label; ActionName = actionName; BindingIndex = bindingIndex; Current = current;
            }

            public string Label { get; }
            public string ActionName { get; }
            public int BindingIndex { get; }
            public string Current { get; }
        }

        /// <summary>Rows for the mappable actions found in <paramref name="asset"/> (those missing from it are skipped).</summary>
        public static List<Entry> Entries(InputActionAsset asset)
        {
            List<Entry> entries = new List<Entry>();
            // The map is looked up without throwing, so an asset without a "Player" map yields an
            // empty list instead of an error.
            InputActionMap map = asset.FindActionMap("Player", false);
            if (map == null) return entries;
            foreach ((string actionName, string part, string label) in Rebindable)
            {
                InputAction action = map.FindAction(actionName, false);
                // An action that is absent or has no Keyboard&Mouse binding gets -1 and is left
                // out of the list.
                int index = action != null ? FindKeyboardBinding(action, part) : -1;
                if (index >= 0) entries.Add(new Entry(label, actionName, index, KeyNames.Of(action.bindings[index])));
            }
            return entries;
        }

        /// <summary>
        /// Index of the keyboard binding of <paramref name="action"/> to rebind as the <paramref name="part"/> component
        /// (or the directly-bound single control when <paramref name="part"/> is <c>null</c>) — Keyboard&amp;Mouse group only.
        /// </summary>
        public static int FindKeyboardBinding(InputAction action, string part)
        {
            // The first matching binding wins, so if an action has several keyboard bindings, only
            // the earliest can be rebound.
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding b = action.bindings[i];
                // A composite header binds no control of its own, so only its parts, or plain
                // bindings, are candidates.
                if (b.isComposite) continue;
                if (part != null && (!b.isPartOfComposite || !string.Equals(b.name, part, StringComparison.OrdinalIgnoreCase))) continue;
                if (part == null && b.isPartOfComposite) continue;
                // The group check is a substring match, so a binding listed in several groups
                // qualifies as long as one of them is Keyboard&Mouse.
                if ((b.groups ?? string.Empty).Contains("Keyboard&Mouse")) return i;
            }
            return -1;
        }

        private InputActionRebindingExtensions.RebindingOperation _operation;
        private InputActionMap _disabledMap;

        public bool IsRebinding => _operation != null;

        /// <summary>
        /// Starts capturing a new key for <paramref name="entry"/> on <paramref name="asset"/>; <paramref name="onDone"/> receives
        /// the asset's full override json once a key is grabbed, or <c>null</c> when the capture is canceled (Escape or
        /// <see cref="Cancel"/>).
        /// </summary>
        public void Start(InputActionAsset asset, Entry entry, Action<string> onDone)
        {
            // Any capture still running is canceled first; its callback then receives null before
            // the new capture starts.
            Cancel();
            InputActionMap map = asset.FindActionMap("Player", true);
            InputAction action = map.FindAction(entry.ActionName, true);
            // The map is remembered only if it was enabled, so Finish re-enables it only when it
            // was on before.
            _disabledMap = map.enabled ? map : null;
            // The map is disabled while listening, so the key pressed for the new binding does not
            // also fire the game action.
            map.Disable();
            _operation = action.PerformInteractiveRebinding(entry.BindingIndex)
                .WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta")
                .WithControlsExcluding("<Gamepad>")
                .WithCancelingThrough("<Keyboard>/escape")
                .OnMatchWaitForAnother(0.1f)
                .OnComplete(op => Finish(onDone, asset.SaveBindingOverridesAsJson()))
                .OnCancel(op => Finish(onDone, null))
                .Start();
        }

        public void Cancel()
        {
            if (_operation == null) return;
            // Canceling the operation runs OnCancel, and that handler clears the state through
            // Finish.
            _operation.Cancel();
        }

        public void Dispose() => Cancel();

        private void Finish(Action<string> onDone, string json)
        {
            // The operation and map state are reset before the callback runs, so onDone may start
            // another capture right away.
            _operation?.Dispose();
            _operation = null;
            _disabledMap?.Enable();
            _disabledMap = null;
            onDone?.Invoke(json);
        }
    }
}
