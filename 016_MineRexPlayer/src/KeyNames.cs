using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace MineRex.Player
{
    /// <summary>
    /// Turns the <c>{key:<i>Action</i>}</c> markers loc strings carry into what that action is bound to right now.
    ///
    /// The name comes from the Input System itself, so it changes when the key does.
    /// </summary>
    public static class KeyNames
    {
        /// <summary>
        /// Action names are letters only. Any other marker is left in the text unchanged.
        /// </summary>
        private static readonly Regex KeyToken = new Regex(@"\{key:([A-Za-z]+)\}");

        /// <summary>
        /// Replaces every marker with the key the action is bound to in <paramref name="asset"/>'s Player map, or with the
        /// action's own name if nothing is bound — the key prompt must never vanish.
        /// </summary>
        public static string Expand(string text, InputActionAsset asset)
        {
            // The fast path skips the regex when there is no marker. Null comes back as an empty
            // string.
            if (string.IsNullOrEmpty(text) || text.IndexOf("{key:", System.StringComparison.Ordinal) < 0) { return text ?? string.Empty; }

            InputActionMap map = asset != null ? asset.FindActionMap("Player") : null;
            // A missing asset, Player map or action leaves the action as null, so Label falls back
            // to the name.
            return KeyToken.Replace(text, match => Label(map?.FindAction(match.Groups[1].Value), match.Groups[1].Value));
        }

        /// <summary>
        /// A compound action reads as its whole pad: WASD rather than one key, which is what a player asked to "press WASD" means.
        /// </summary>
        private static string Label(InputAction action, string actionName)
        {
            // Move has a fixed fallback so the prompt still reads as a key pad.
            if (action == null) { return actionName == "Move" ? "WASD" : actionName; }
            if (action.name == "Move")
            {
                string keys = string.Empty;
                foreach (string part in MoveParts)
                {
                    int binding = KeyRebinder.FindKeyboardBinding(action, part);
                    // Parts without a keyboard binding add nothing. If none is bound, the prompt
                    // falls back to WASD.
                    keys += binding >= 0 ? Of(action.bindings[binding]) : string.Empty;
                }

                return keys.Length > 0 ? keys : "WASD";
            }

            int index = KeyRebinder.FindKeyboardBinding(action, null);
            return index >= 0 ? Of(action.bindings[index]) : actionName;
        }

        /// <summary>
        /// The name a player reads for a binding: the mouse buttons and Space are localised, every other key uses the
        /// Input System's own name without the device, with Escape and Control shortened.
        /// </summary>
        public static string Of(InputBinding binding)
        {
            return OfPath(binding.effectivePath);
        }

        public static string OfPath(string path)
        {
            if (string.IsNullOrEmpty(path)) { return string.Empty; }

            switch (path)
            {
                case "<Mouse>/leftButton": return MineRex.Core.Loc.T("key.name.lmb");
                case "<Mouse>/rightButton": return MineRex.Core.Loc.T("key.name.rmb");
                case "<Mouse>/middleButton": return MineRex.Core.Loc.T("key.name.mmb");
                case "<Keyboard>/space": return MineRex.Core.Loc.T("key.name.space");
            }

            string name = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            // The side is dropped: "Left Shift" becomes "Shift".
            if (name.StartsWith("Left ") || name.StartsWith("Right ")) { name = name.Substring(name.IndexOf(' ') + 1); }

            switch (name)
            {
                case "Escape": return "Esc";
                case "Control": return "Ctrl";
            }

            return name;
        }

        /// <summary>
        /// The parts of the Move composite, one per <c>WASD</c> letter, in the order the prompt reads them.
        /// </summary>
        private static readonly string[] MoveParts = { "up", "left", "down", "right" };

    }
}
